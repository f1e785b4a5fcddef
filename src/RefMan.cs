/*
 * Loads reference textures from the REFS resources by name, using the name itself as id, and
 * answers per-pixel questions about them with y counted from the top.
 */
using System.Collections.Generic;
using UnityEngine;
using LORMETRO;

public class RefMan
{
	Dictionary<string, Texture2D>	id_to_texture = new Dictionary<string, Texture2D>();
	Dictionary<string, string>		name_to_id = new Dictionary<string, string>();
	
	public RefMan()
	{
	}
	
	/// <summary>
	/// Returns the cached id, the name once its texture loads, or empty when the name is empty or
	/// no texture exists; failures are not cached, so they are retried.
	/// </summary>
	public string  Load(string name)
	{
		if(name_to_id.ContainsKey(name))
			return name_to_id[name];
		
		if(name != string.Empty)
		{
			Texture2D tex = Resources.Load("REFS/" + name) as Texture2D;
			if(tex != null)
			{
				name_to_id.Add(name, name);
				id_to_texture.Add(name, tex);
				return name;
			}
			Debug.Log ("can't find ref image in REFS/" + name);
			return string.Empty;
		}
		return string.Empty;
	}
	
	
	public bool	 DoesRefPixelMatchColor(string id, int x, int y, NancyColor color)
	{
		if(!id_to_texture.ContainsKey(id))
			return false;
		
		Texture2D tex = id_to_texture[id];
		y = tex.height - 1 - y;
		Color pixel = tex.GetPixel(x, y);

		// Channels are divided by 256; a match needs squared RGB distance below 0.0225, so a 0.1
		// gap in each channel (0.03) fails.
		Color testColor = new Color(color.r / 256.0f, color.g / 256.0f, color.b / 256.0f);

		if(pixel.a < 0.1f)
			return false;

		float squaredDist = (new Vector3(pixel.r-testColor.r, pixel.g-testColor.g, pixel.b-testColor.b).sqrMagnitude);
		float threshold = 0.15f;
		if(squaredDist < threshold * threshold)
			return true;
		return false;
	}

	public bool  IsRefOpaqueAt(string id, int x, int y)
	{
		if(!id_to_texture.ContainsKey(id))
			return false;
		
		Texture2D tex = id_to_texture[id];
		y = tex.height - 1 - y;
		Color pixel = tex.GetPixel(x, y);
		
		if(pixel.a < 0.1f)
			return false;
		
		return true;
	}
}
