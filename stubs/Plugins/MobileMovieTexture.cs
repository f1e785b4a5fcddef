// Stands in for the MobileMovieTexture video plug-in's player component; it plays nothing, and logs each
// start of play.
using UnityEngine;

public class MobileMovieTexture : MonoBehaviour
{
	public bool Loop { get; set; }

	public void Play()
	{
		Debug.Log("movie " + gameObject.name + " plays, loop " + Loop);
	}
}
