/*
 * Keeps preferences as key=value lines in prefs.txt under Host.Data. Every read rereads the file
 * and every write rewrites it whole. A missing or unreadable file (any IOException) reads as no
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrinia.Plugin
{
    /// <summary>What the plug-in keeps between sessions, in a small file beside the log.</summary>
    internal static class Prefs
    {
        static string FilePath => Path.Combine(Host.Data, "prefs.txt");

        static string Get(string key)
        {
            try
            {
                foreach (var l in File.ReadAllLines(FilePath))
                    if (l.StartsWith(key + "=")) return l.Substring(key.Length + 1);
            }
            catch (IOException) { }
            return null;
        }

        static void Set(string key, string value)
        {
            var lines = new List<string>();
            try { lines.AddRange(File.ReadAllLines(FilePath)); } catch (IOException) { }
            // Old lines for the key are removed, so it appears once, appended at the end.
            lines.RemoveAll(l => l.StartsWith(key + "="));
            lines.Add(key + "=" + value);
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>The land-use codes used last, newest first.</summary>
        public static List<int> Recent()
        {
            var r = new List<int>();
            foreach (var s in (Get("recent") ?? "").Split(',')) if (int.TryParse(s, out var n)) r.Add(n);
            return r;
        }

        public static void UseCode(int code)
        {
            var r = Recent();
            r.Remove(code);
            r.Insert(0, code);
            // The list is capped at eight codes, newest first: for example, recent 3,5,7 and then
            // UseCode(5) gives 5,3,7.
            Set("recent", string.Join(",", r.GetRange(0, Math.Min(8, r.Count))));
        }

        /// <summary>
        /// Any stored value other than "1", or no stored value, reads as false.
        /// </summary>
        public static bool Expert { get => Get("expert") == "1"; set => Set("expert", value ? "1" : "0"); }

        public static bool NoIntro { get => Get("nointro") == "1"; set => Set("nointro", value ? "1" : "0"); }
    }
}
