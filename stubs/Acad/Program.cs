// Stands in for AutoCAD's own start (Windows only): opens a drawing, loads Obrinia.Plugin.dll as
// NETLOAD does, calling Initialize on the extension application its assembly attribute names,
// and runs the WPF loop. The palette is the program's window; closing it ends the program.
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Acad
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            if (args.Length > 0) AcApp.DocumentManager.Open(args[0]);
            else AcApp.DocumentManager.Add("acad.dwt");
            var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Obrinia.Plugin.dll"));
            var start = plugin.GetCustomAttribute<ExtensionApplicationAttribute>();
            ((IExtensionApplication)Activator.CreateInstance(start.Type)).Initialize();
            app.Run();
        }
    }
}
