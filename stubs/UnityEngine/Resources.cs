// Stand-in for Unity's Resources and its asset types: files under a folder on disk (Host.ResourcesPath),
// found by path without extension, case-insensitively.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        internal static string root = "Resources";
        // lower-case path without its last extension -> files
        private static Dictionary<string, List<string>> index;
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        internal static void Forget()
        {
            index = null;
            cache.Clear();
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        // "X.cif" finds "X.cif.bytes": only the file's last extension is stripped. Missing gives null.
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (index == null) BuildIndex();
            List<string> files;
            if (!index.TryGetValue(path.Replace('\\', '/').Trim('/').ToLowerInvariant(), out files)) return null;
            foreach (string file in files)
            {
                Object asset = LoadFile(file);
                if (asset != null && systemTypeInstance.IsInstanceOfType(asset)) return asset;
            }
            return null;
        }

        /// <summary>
        /// Does nothing here, so every loaded asset stays in the cache until Forget clears it.
        /// Unity unloads the assets that nothing references and returns an AsyncOperation, while
        /// this returns nothing.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
        }

        private static void BuildIndex()
        {
            index = new Dictionary<string, List<string>>();
            if (!Directory.Exists(root)) return;
            List<string> all = new List<string>(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories));
            all.Sort(StringComparer.Ordinal);
            foreach (string file in all)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (Kind(ext) == null) continue;
                string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                string key = rel.Substring(0, rel.Length - ext.Length).ToLowerInvariant();
                List<string> list;
                if (!index.TryGetValue(key, out list)) index[key] = list = new List<string>();
                list.Add(file);
            }
        }

        /// <summary>
        /// Only these four kinds of file go into the index, so any other file under the folder is
        /// never found by Load, whereas Unity imports many more asset types.
        /// </summary>
        private static string Kind(string ext)
        {
            switch (ext)
            {
                case ".txt": case ".csv": case ".lua": case ".bytes": return "text";
                case ".prefab": return "prefab";
                case ".png": return "png";
                case ".wav": return "wav";
                default: return null;
            }
        }

        private static Object LoadFile(string file)
        {
            Object asset;
            if (cache.TryGetValue(file, out asset)) return asset;
            string name = Path.GetFileNameWithoutExtension(file);
            switch (Kind(Path.GetExtension(file).ToLowerInvariant()))
            {
                case "text": asset = new TextAsset(File.ReadAllBytes(file)); break;
                case "png": asset = Texture2D.Decode(File.ReadAllBytes(file)); break;
                case "wav": asset = AudioClip.FromWav(file); break;
                case "prefab": return PrefabLoader.Load(file, name, loaded => cache[file] = loaded);
            }
            asset.name = name;
            cache[file] = asset;
            return asset;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;

        internal TextAsset(byte[] data) { this.data = data; }

        public string text
        {
            get { using (StreamReader r = new StreamReader(new MemoryStream(data), Encoding.UTF8, true)) return r.ReadToEnd(); }
        }

        /// <summary>
        /// Returns the stored array itself, so changes made to it show in later reads of bytes and
        /// text. Unity hands out a new copy on each read.
        /// </summary>
        public byte[] bytes { get { return data; } }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        // RGBA rows, top row first, as decoded
        private byte[] rgba;

        internal static Texture2D Decode(byte[] png)
        {
            StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(png, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            Texture2D t = new Texture2D();
            t.rgba = image.Data;
            t.width = image.Width;
            t.height = image.Height;
            return t;
        }

        // (0, 0) is the bottom-left pixel; coordinates outside are clamped to the edge.
        public Color GetPixel(int x, int y)
        {
            // This texture has no wrap mode, so it always clamps. Unity clamps or repeats
            // out-of-range coordinates according to the texture's wrap mode.
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            int i = ((height - 1 - y) * width + x) * 4;
            return new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
        }
    }
}
