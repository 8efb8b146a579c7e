using System;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Obrinia.Ui;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Obrinia.Plugin
{
    /// <summary>What the plug-in asks of AutoCAD and of the machine: the drawing, the theme, folders, windows, the log.</summary>
    internal static class Host
    {
        /// <summary>The folder the plug-in was loaded from.</summary>
        static readonly string Home = Path.GetDirectoryName(typeof(Host).Assembly.Location) ?? "";

        /// <summary>Where the log, the error reports and the preferences are kept.</summary>
        internal static string Data
        {
            get
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obrinia");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static Document Doc => AcApp.DocumentManager.MdiActiveDocument;

        /// <summary>AutoCAD's colour theme: COLORTHEME 0 is dark.</summary>
        public static bool Dark() => Convert.ToInt32(AcApp.GetSystemVariable("COLORTHEME") ?? 0) == 0;

        public static string Shared(string name) => Path.Combine(Home, name);

        public static string Support => Path.Combine(Home, "support");

        public static bool ShowModal(TaskWindow w)
        {
            AcApp.ShowModalWindow(w);
            return w.Ok;
        }

        public static void Message(string text) => ShowModal(Forms.Message(Dark(), text));

        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log("open " + url + " failed: " + e.Message); }
        }

        public static void Log(string line)
        {
            try { File.AppendAllText(Path.Combine(Data, "obrinia.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine); }
            catch (IOException) { }
        }

        /// <summary>An error report the user can send: what failed, the drawing, and the trace.</summary>
        public static void Report(string what, Exception e)
        {
            try
            {
                File.WriteAllText(Path.Combine(Data, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"),
                    what + Environment.NewLine + (Doc?.Name ?? "") + Environment.NewLine + typeof(Host).Assembly.GetName().Version + Environment.NewLine + e);
            }
            catch (IOException) { }
        }
    }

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
            var lines = new System.Collections.Generic.List<string>();
            try { lines.AddRange(File.ReadAllLines(FilePath)); } catch (IOException) { }
            lines.RemoveAll(l => l.StartsWith(key + "="));
            lines.Add(key + "=" + value);
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>The land-use codes used last, newest first.</summary>
        public static System.Collections.Generic.List<int> Recent()
        {
            var r = new System.Collections.Generic.List<int>();
            foreach (var s in (Get("recent") ?? "").Split(',')) if (int.TryParse(s, out var n)) r.Add(n);
            return r;
        }

        public static void UseCode(int code)
        {
            var r = Recent();
            r.Remove(code);
            r.Insert(0, code);
            Set("recent", string.Join(",", r.GetRange(0, Math.Min(8, r.Count))));
        }

        public static bool Expert { get => Get("expert") == "1"; set => Set("expert", value ? "1" : "0"); }

        public static bool NoIntro { get => Get("nointro") == "1"; set => Set("nointro", value ? "1" : "0"); }
    }
}
