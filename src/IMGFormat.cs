/** 
 * IMGReader.cs
 */

using UnityEngine;

/// <summary>
/// Image file formats, either Tga or Jpg.
/// </summary>
public enum IMGFormat {
	Tga, Jpg
};
