/// <summary>
/// Selects one of the three axes: X, Y or Z.
/// </summary>
public enum MegaAxis
{
	X,
	Y,
	Z,
}
