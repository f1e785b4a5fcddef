/*
 * Source values taken from a transform: position and rotation (world or local), scale, and angles.
 */
using UnityEngine;

public enum MegaLinkSrc
{
	Position,
	LocalPosition,
	Rotation,
	LocalRotation,
	Scale,
	DotRotation,
	Angle,
	RotationXY,
	RotationXZ,
	RotationYZ,
}
