/*
 * Data model shared by the parser, the geometry helpers and the validators. It holds point and
 * vertex primitives, entity types, a Drawing with its layer, block and style catalogues, and a
 * Submission that keeps at most one Drawing per FileKind. It also holds the Finding record
 * produced by checks, and the option, rule, layer, block and frame records that describe what is
 * checked. Name lookups on layers, blocks, styles and attribute tags ignore case.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrinia.Core
{
    public enum FileKind { Gvul, Plan, Entity, Survey, Parcel }
    public enum Severity { Error, Warning, Info }
    public enum LayerKind { Polygon, Line, Point, Any }
    /// <summary>The SIZE values of a print frame (rule GV-06).</summary>
    public enum SizeCode { A0 = 0, A2 = 2, A3 = 3, A05 = 5, A1125 = 6, A15 = 7, A2A = 8, A3A = 9 }

    /// <summary>
    /// Mutable value type: assigning it copies X and Y, so editing a copy does not change the
    /// stored point.
    /// </summary>
    public struct Pt
    {
        public double X, Y;
        public Pt(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Up to three decimals with no trailing zeros; (1.23456, 2) prints as "1.235,2".
        /// </summary>
        public override string ToString() => $"{X:0.###},{Y:0.###}";
    }

    /// <summary>LWPOLYLINE vertex with its outgoing bulge (arc segment to the next vertex).</summary>
    public sealed class Vertex
    {
        public double X, Y, Z;
        public double Bulge;
        /// <summary>
        /// The optional parameters put bulge before z.
        /// </summary>
        public Vertex(double x, double y, double bulge = 0, double z = 0) { X = x; Y = y; Bulge = bulge; Z = z; }
    }

    public class Entity
    {
        public string Type = "";
        public string Handle = "";
        public string Layer = "0";
        public int Color = 256;       // ACI; 256 = BYLAYER
        public string Linetype = "BYLAYER";
        public int LineWeight = -1;   // -1 BYLAYER, -2 BYBLOCK, -3 default
        /// <summary>
        /// Polyline geometry is read by Geo from Vertices, not from this list.
        /// </summary>
        public List<Pt> Points = new List<Pt>();
        /// <summary>Max |z| over every vertex/point. A flat drawing has all z = 0.</summary>
        public double MaxAbsZ;
    }

    public sealed class Polyline : Entity
    {
        /// <summary>True for LWPOLYLINE flag bit 0 or POLYLINE flag 1.</summary>
        public bool ClosedFlag;
        public bool Is3D;
        /// <summary>
        /// Each vertex's Bulge shapes the edge leading to the next vertex, and for a closed ring
        /// the last one shapes the closing edge.
        /// </summary>
        public List<Vertex> Vertices = new List<Vertex>();
    }

    public sealed class Attrib
    {
        public string Tag = "";
        public string Value = "";
        public string Style = "";     // text style name
        public Attrib() { }
        public Attrib(string tag, string value, string style = "") { Tag = tag; Value = value; Style = style; }
    }

    public sealed class Insert : Entity
    {
        public string Name = "";      // block reference
        public double X, Y;           // insertion point
        public double Rotation;
        public List<Attrib> Attribs = new List<Attrib>();
        public Pt At => new Pt(X, Y);
        /// <summary>
        /// Returns the trimmed value of the first attribute whose tag matches ignoring case, or
        /// null when none matches.
        /// </summary>
        public string Get(string tag) => Attribs.FirstOrDefault(a => a.Tag.Equals(tag, System.StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
    }

    public sealed class TextEntity : Entity
    {
        public string Value = "";
        public string Style = "";
    }

    public sealed class LayerInfo
    {
        public string Name = "";
        public bool Frozen;
        public bool Locked;
        public bool Off;
    }

    public sealed class BlockDef
    {
        public string Name = "";
        /// <summary>Block is an external reference.</summary>
        public bool IsXref;
        public List<string> AttTags = new List<string>();
    }

    /// <summary>
    /// A single parsed DXF file: model space entities in <see cref="Entities"/>,
    /// plus the catalogues needed to resolve blocks and styles.
    /// </summary>
    public sealed class Drawing
    {
        public string FileName = "";
        public FileKind Kind;
        public string AcadVersion = "";                 // $ACADVER
        /// <summary>
        /// Catalogue keys ignore case, so "Walls" and "WALLS" resolve to the same entry.
        /// </summary>
        public Dictionary<string, LayerInfo> Layers = new Dictionary<string, LayerInfo>(System.StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, BlockDef> Blocks = new Dictionary<string, BlockDef>(System.StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> StyleFonts = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public List<Entity> Entities = new List<Entity>();
        public int? LuPrec;                              // $LUPREC, decimal precision
        public int? InsUnits;                            // $INSUNITS (6 = metres)

        /// <summary>
        /// True when the name without extension ends in "_fix" in any case; "plan_FIX.dxf"
        /// qualifies.
        /// </summary>
        public bool IsConverted =>
            Path.GetFileNameWithoutExtension(FileName).EndsWith("_fix", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A lazy query, so it re-filters Entities on each enumeration and sees later additions.
        /// </summary>
        public IEnumerable<Entity> OnLayer(string layer)
            => Entities.Where(e => e.Layer.Equals(layer, System.StringComparison.OrdinalIgnoreCase));

        public IEnumerable<Polyline> PolylinesOn(string layer) => OnLayer(layer).OfType<Polyline>();
        /// <summary>
        /// Block references are matched by name across all layers.
        /// </summary>
        public IEnumerable<Insert> Inserts(string block)
            => Entities.OfType<Insert>().Where(i => i.Name.Equals(block, System.StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Submission
    {
        public Dictionary<FileKind, Drawing> Files = new Dictionary<FileKind, Drawing>();
        /// <summary>
        /// Returns null for a missing kind instead of throwing, so callers must check.
        /// </summary>
        public Drawing this[FileKind k] => Files.TryGetValue(k, out var d) ? d : null;
        /// <summary>
        /// A second drawing of the same kind replaces the first.
        /// </summary>
        public void Add(Drawing d) => Files[d.Kind] = d;
    }

    /// <summary>One validation finding (a violation, warning or manual-review flag).</summary>
    public sealed class Finding
    {
        public string RuleId = "";
        public Severity Severity;
        public string File = "";
        public string Handle = "";
        public double? X, Y;
        public string Message = "";
        public List<Pt> Shape; // optional outline
        /// <summary>
        /// Coordinates are printed only when X has a value.
        /// </summary>
        public override string ToString() => $"[{Severity}] {RuleId} {File} {Handle} " +
            (X.HasValue ? $"({X:0.###},{Y:0.###})" : "") + " " + Message;
    }

    public sealed class ValidationOptions
    {
        public double AreaTolerance = 0.0001;
        public double SumTolerance = 0.001;
        /// <summary>
        /// Equals the 0.0001 grid of Topo.Precision.
        /// </summary>
        public double PointTolerance = 0.0001;
        public double ArcChordTolerance = 0.001;
        public double MinX = 100000, MaxX = 300000; // ITM sanity bounds
        public double MinY = 350000, MaxY = 820000;
        /// <summary>
        /// Captured when the options object is created, and can be overwritten to fix the reference
        /// date.
        /// </summary>
        public System.DateTime Today = System.DateTime.Today;
    }

    public sealed class RuleInfo
    {
        public string Id, File, Title, OfficialError, AliasOf;
        public Severity Severity;
        public bool Implemented;
        public RuleInfo(string id, string file, Severity sev, string title, string official, string alias, bool implemented)
        { Id = id; File = file; Severity = sev; Title = title; OfficialError = official; AliasOf = alias; Implemented = implemented; }
    }

    public sealed class LandUseCode
    {
        public int Code;
        public string Name;
        public bool Legacy;
        public LandUseCode(int code, string name, bool legacy = false) { Code = code; Name = name; Legacy = legacy; }
    }

    public sealed class LayerSpec
    {
        public FileKind File;
        public string Name;
        public LayerKind Kind;
        public bool Mandatory;
        public string Status;
        public string[] Blocks;
        public LayerSpec(FileKind f, string n, LayerKind k, bool m, string status, params string[] blocks)
        { File = f; Name = n; Kind = k; Mandatory = m; Status = status; Blocks = blocks; }
    }

    public sealed class BlockSpec
    {
        public string Name;
        public FileKind File;
        public string Layer;
        public string[] Tags;      // attribute tags the rules require
        public bool Strict;
        public BlockSpec(string n, FileKind f, string layer, string[] tags, bool strict = true)
        { Name = n; File = f; Layer = layer; Tags = tags; Strict = strict; }
    }

    public sealed class FrameSize
    {
        public int Scale, Size;
        public double W, H;
        /// <summary>
        /// The SizeCode is stored as its integer; A05 becomes 5.
        /// </summary>
        public FrameSize(int scale, SizeCode size, double w, double h) { Scale = scale; Size = (int)size; W = w; H = h; }
    }
}
