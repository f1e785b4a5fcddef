/*
 * Volume shape, either a box or a sphere.
 */
using UnityEngine;

public enum MegaVolumeType
{
	Box,
	Sphere,
}
