using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Obrinia.Core;

namespace Obrinia.Plugin
{
    /// <summary>A cell resolved from the user's selection: the polyline boundary, its block reference,
    /// the code, the area, the number, a point and the boundary's points.</summary>
    public sealed class CellRef
    {
        public ObjectId Poly, Block;
        public int? Code;
        public double Area;
        /// <summary>
        /// Starts as an empty string, never null, so it can be read before any number is assigned.
        /// </summary>
        public string No = "";
        public Pt At;
        /// <summary>
        /// Stays null until assigned, unlike No.
        /// </summary>
        public List<Pt> Ring;
    }
}
