/// <summary>
/// Melt material presets: ice, glass, jelly, plastic or custom.
/// </summary>
public enum MegaMeltMat
{
	Ice,
	Glass,
	Jelly,
	Plastic,
	Custom,
}
