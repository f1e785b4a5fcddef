using UnityEngine;

/// <summary>
/// Effect axis
/// </summary>
public enum MegaEffectAxis
{
	X,
	Y,
	/// <summary>
	/// XY is its own value, not a flag; the members are plain 0, 1 and 2.
	/// </summary>
	XY,
}
