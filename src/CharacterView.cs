/** 
 * CharacterView.cs
 */
using UnityEngine;

/// <summary>
/// Empty MonoBehaviour with no fields or methods of its own.
/// </summary>
public class CharacterView : MonoBehaviour 
{
}
