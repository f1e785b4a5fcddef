/// <summary>
/// Blend animation mode
/// </summary>
public enum MegaBlendAnimMode
{
	/// <summary>
	/// Replace is value 0, so it is the default for unset fields.
	/// </summary>
	Replace,
	Additive,
}
