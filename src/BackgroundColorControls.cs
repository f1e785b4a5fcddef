/** 
 * BackgroundColorControl.cs
 * @description Modify the material for the background
 */
using UnityEngine;


/// <summary>
/// Sends the background color settings to global shader properties with the _bg prefix, so shaders
/// can read them without a material reference.
/// </summary>
public class BackgroundColorControls : MonoBehaviour 
{
	public float	Brightness;
	public float	InGamma = 1;
	public float	OutGamma = 1;
	public float	Contrast = 1;
	public Color	Tint = Color.white;

	void Update()
	{
		Shader.SetGlobalFloat("_bgInGamma", InGamma);
		Shader.SetGlobalFloat("_bgOutGamma", OutGamma);
		Shader.SetGlobalFloat("_bgContrast", Contrast);
		// Published every frame, so edits from the inspector or from scripts reach the shaders on
		// the next frame.
		Shader.SetGlobalFloat("_bgBrightness", Brightness);
		Shader.SetGlobalColor("_bgTint", Tint);
	}
}
