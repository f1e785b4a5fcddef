// Stands in for the MobileMovieTexture video plug-in's player component; it plays nothing.
using UnityEngine;

public class MobileMovieTexture : MonoBehaviour
{
	public bool Loop { get; set; }

	public void Play()
	{
	}
}
