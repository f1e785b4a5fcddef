using UnityEngine;

/// <summary>
/// Marks a scene piece as a cinematic that is not a movie file: PrefabMan puts it on the 3-D depth
/// layer and reports Frames as its movie length.
/// </summary>
public class CinematicTimer : MonoBehaviour
{
	/// <summary>
	/// Length of the cinematic in frames, set on the prefab.
	/// </summary>
	public int Frames;
}
