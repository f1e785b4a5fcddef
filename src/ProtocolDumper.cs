using System;
using System.Collections.Generic;
using UnityEngine;
using KeraLua;

// this is far enough code removed from upstream that the LuaDumper is no longer an accurate term
public class ProtocolDumper : MonoBehaviour
{
    [Serializable]
    struct CompiledFile
    {
        public string file_name;
        public byte[] data;
    }
    
    static List<CompiledFile> compiled = new List<CompiledFile>();

    void Start()
    {
    }

    void OnGUI()
    {
    }

    void Update()
    {
    }

    /// <summary>
    /// Always returns null; no data is produced.
    /// </summary>
    public static byte[] Compile(KeraLua.LuaState luaState, string filename)
    {
        return null;
    }
}
