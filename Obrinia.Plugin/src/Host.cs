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
}
