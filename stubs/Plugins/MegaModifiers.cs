// Stands in for the Mega mesh-deformation plug-in's modifier stack component; nothing uses it beyond the type.
using UnityEngine;

public class MegaModifiers : MonoBehaviour
{
}
