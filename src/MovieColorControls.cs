/*
 * Each frame, sends the movie brightness, gamma, contrast and tint to global shader properties
 * with the _mov prefix, so shaders can read them without a material reference.
 */
using UnityEngine;

public class MovieColorControls : MonoBehaviour 
{
	public float	Brightness;
	public float	InGamma = 1;
	public float	OutGamma = 1;
	public float	Contrast = 1;
	public Color	Tint = Color.white;

	void Update()
	{
		Shader.SetGlobalFloat("_movInGamma", InGamma);
		Shader.SetGlobalFloat("_movOutGamma", OutGamma);
		Shader.SetGlobalFloat("_movContrast", Contrast);
		Shader.SetGlobalFloat("_movBrightness", Brightness);
		Shader.SetGlobalColor("_movTint", Tint);
	}
}
