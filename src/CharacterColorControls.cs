/** 
 * CharacterColorControl.cs
 * @description Modify the material for the character
 */
using UnityEngine;


/// <summary>
/// Sends the character color settings to global shader properties with the _char prefix; unlike the
/// background and movie versions, it has no tint.
/// </summary>
public class CharacterColorControls : MonoBehaviour 
{
	public float	Brightness;
	public float	InGamma = 1;
	public float	OutGamma = 1;
	public float	Contrast = 1;

	/// <summary>
	/// Runs every frame, so changed values reach the shaders on the next frame.
	/// </summary>
	void Update()
	{
		Shader.SetGlobalFloat("_charInGamma", InGamma);
		Shader.SetGlobalFloat("_charOutGamma", OutGamma);
		Shader.SetGlobalFloat("_charContrast", Contrast);
		Shader.SetGlobalFloat("_charBrightness", Brightness);
	}
}
