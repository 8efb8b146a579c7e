// Stands in for AutoCAD: Autodesk.AutoCAD.Windows. The palette set is a WPF window with a tab
// for each palette (Windows only).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    public sealed class PaletteSet
    {
        readonly string name;
        readonly TabControl tabs = new TabControl();
        Window window;

        public PaletteSet(string name, Guid toolId) { this.name = name; }

        public void AddVisual(string name, Visual control) => tabs.Items.Add(new TabItem { Header = name, Content = control });

        public void Activate(int index) => tabs.SelectedIndex = index;

        public bool Visible
        {
            get => window?.IsVisible ?? false;
            set
            {
                if (!value) { window?.Hide(); return; }
                window ??= new Window { Title = name, Content = tabs, Width = 380, Height = 720 };
                window.Show();
            }
        }
    }
}
