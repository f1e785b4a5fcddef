// Stand-in for Unity's PlayerPrefs: a key/value store kept in a text file (Host.PrefsPath), read on first
// use and written by Save() (and by Host.Quit).
// File: one entry a line, "i|f|s <TAB> key <TAB> value", with \\ \t \n \r escaped in keys and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        internal static string path = "PlayerPrefs.txt";
        private static Dictionary<string, object> prefs;

        // The next use reads the file again.
        internal static void Forget() { prefs = null; }

        private static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                if (!File.Exists(path)) return prefs;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]), value = Unescape(parts[2]);
                    switch (parts[0])
                    {
                        case "i": prefs[key] = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "f": prefs[key] = float.Parse(value, CultureInfo.InvariantCulture); break;
                        case "s": prefs[key] = value; break;
                    }
                }
                return prefs;
            }
        }

        public static bool HasKey(string key) { return Prefs.ContainsKey(key); }

        public static void DeleteKey(string key) { Prefs.Remove(key); }

        // A key stored with another type gives the default, as in Unity.
        public static int GetInt(string key, int defaultValue = 0)
        {
            object v;
            return Prefs.TryGetValue(key, out v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            object v;
            return Prefs.TryGetValue(key, out v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            object v;
            return Prefs.TryGetValue(key, out v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value) { Prefs[key] = value; }

        public static void SetFloat(string key, float value) { Prefs[key] = value; }

        public static void SetString(string key, string value) { Prefs[key] = value; }

        public static void Save()
        {
            List<string> keys = new List<string>(Prefs.Keys);
            keys.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder();
            foreach (string key in keys)
            {
                object v = prefs[key];
                string type = v is int ? "i" : v is float ? "f" : "s";
                string text = v is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Escape(key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    c = n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
