using UnityEngine;

/// <summary>
/// Deformation type
/// </summary>
public enum MegaDeformType
{
	/// <summary>
	/// Old is value 0, so an unset field of this type holds it.
	/// </summary>
	Old,
	RayCast,
	NearPoint,
}
