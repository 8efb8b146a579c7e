// Stands in for AutoCAD: Autodesk.AutoCAD.Colors, the members the plug-in calls.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    public sealed class Color
    {
        public ColorMethod ColorMethod { get; private set; }
        /// <summary>The ACI number; 256 is BYLAYER, 0 BYBLOCK.</summary>
        public short ColorIndex { get; private set; }
        public int Rgb { get; private set; }
        public static Color FromColorIndex(ColorMethod m, short index) => new Color { ColorMethod = m, ColorIndex = index };
        public static Color FromRgb(byte r, byte g, byte b) => new Color { ColorMethod = ColorMethod.ByColor, ColorIndex = -1, Rgb = (r << 16) | (g << 8) | b };
    }
}
