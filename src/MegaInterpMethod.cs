/// <summary>
/// Interpolation choice: None, Linear or Bez.
/// </summary>
public enum MegaInterpMethod
{
	None,
	Linear,
	Bez,
}
