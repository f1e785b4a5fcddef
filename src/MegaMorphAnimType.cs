/// <summary>
/// Morph animation curve kind, either Bezier or Hermite.
/// </summary>
public enum MegaMorphAnimType
{
	Bezier,
	Hermite,
}
