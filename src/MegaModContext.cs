/*
 * Bundles a MegaBox3 bbox, an offset, a MegaModifiers reference and a GameObject into one value.
 */
using UnityEngine;

public struct MegaModContext
{
	public MegaBox3 bbox;
	public Vector3  Offset;
	public MegaModifiers mod;
	public GameObject go;
}
