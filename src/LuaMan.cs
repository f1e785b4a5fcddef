using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Serves Lua source text from the TextAssets under "LuaScripts/" in Resources, the raw twin of
/// "COMPILED LuaScripts/". Resources matches names case-insensitively, so upper-cased scene names
/// find their scripts. The script names come from the TextAsset "LuaScriptList", one a line,
/// because Resources cannot list a folder.
/// </summary>
public class LuaMan
{
	const string SCRIPT_FOLDER = "LuaScripts/";
	const string SCRIPT_LIST = "LuaScriptList";

	/// <summary>
	/// Returns null when there is no source asset, so the caller falls back to the compiled bytes.
	/// An empty script is returned as an empty string.
	/// </summary>
	public string GetFileContents(string filename)
	{
		TextAsset ta = Resources.Load(SCRIPT_FOLDER + filename) as TextAsset;
		if (ta == null)
		{
			return null;
		}
		return ta.text;
	}

	/// <summary>
	/// Every script name in the list asset, in its order; empty when the list is absent.
	/// </summary>
	public List<string> GetFileNameList()
	{
		List<string> names = new List<string>();
		TextAsset ta = Resources.Load(SCRIPT_LIST) as TextAsset;
		if (ta != null)
		{
			string[] lines = ta.text.Split(new char[]{'\n', '\r'}, System.StringSplitOptions.RemoveEmptyEntries);
			foreach (string line in lines)
			{
				names.Add(line.Trim());
			}
		}
		return names;
	}
}
