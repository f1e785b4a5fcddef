/** 
 * GlobalColorControl.cs
 * @description Modify the color of the characters
 */
using UnityEngine;


public class GlobalColorControls : MonoBehaviour 
{
	public float	Brightness;
	public float	InGamma = 1;
	public float	OutGamma = 1;
	public float	Contrast = 1;

	/// <summary>
	/// Each frame writes the four settings to global shader properties without a prefix, where any
	/// shader declaring those names reads them.
	/// </summary>
	void Update()
	{
		Shader.SetGlobalFloat("_inGamma", InGamma);
		Shader.SetGlobalFloat("_outGamma", OutGamma);
		Shader.SetGlobalFloat("_contrast", Contrast);
		Shader.SetGlobalFloat("_brightness", Brightness);
	}
}
