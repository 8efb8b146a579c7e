using System.Text;
using Autodesk.AutoCAD.Runtime;
using Obrinia.Ui;

[assembly: CommandClass(typeof(Obrinia.Plugin.Commands))]
[assembly: ExtensionApplication(typeof(Obrinia.Plugin.App))]

namespace Obrinia.Plugin
{
    /// <summary>The commands AutoCAD runs, each to its task in Flows.</summary>
    public sealed class Commands
    {
        [CommandMethod("MVTPLAN")] public void Plan() => Flows.Plan();
        [CommandMethod("MVTGVUL")] public void Gvul() => Flows.Gvul();
        [CommandMethod("MVTCELL")] public void Cell() => Flows.Cell();
        [CommandMethod("MVTFRAME")] public void Frame() => Flows.Frame();
        [CommandMethod("MVTPARCEL")] public void Parcel() => Flows.Parcel();
        [CommandMethod("MVTCHECK")] public void Check() => Flows.Check();
        [CommandMethod("MVTFIX")] public void Fix() => Flows.FixPending();
        [CommandMethod("MVTEXPORT")] public void Export() => Flows.Export();
    }

    /// <summary>Loaded by AutoCAD with the plug-in: code pages, the palette, and the welcome window the first time.</summary>
    public sealed class App : IExtensionApplication
    {
        public void Initialize()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Hub.Open();
            if (!Prefs.NoIntro) Host.ShowModal(Forms.Intro(Host.Dark(), Host.Shared("anim"), Host.OpenUrl, v => Prefs.NoIntro = v));
        }

        public void Terminate() { }
    }
}
