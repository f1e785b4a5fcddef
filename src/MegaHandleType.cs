/*
 * Two handle modes, Position or Free.
 */
using UnityEngine;

public enum MegaHandleType
{
	Position,
	Free,
}
