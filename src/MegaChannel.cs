/*
 * Selects a single color channel: red, green, blue or alpha.
 */
using UnityEngine;

public enum MegaChannel
{
	Red,
	Green,
	Blue,
	Alpha,
}
