// Stands in for AutoCAD: Autodesk.AutoCAD.DatabaseServices entities, with the geometry the
// plug-in reads back (points, areas, extents, offsets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight025 = 25, LineWeight050 = 50 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1 }
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2 }
    public enum Poly3dType { SimplePoly = 0 }

    public abstract class Entity : DBObject
    {
        internal string layer = "0", linetype = "ByLayer";
        internal int colorIndex = 256, rgb = -1;
        internal LineWeight weight = LineWeight.ByLayer;

        public string Layer { get => layer; set => layer = value; }
        public string Linetype { get => linetype; set => linetype = value; }
        public LineWeight LineWeight { get => weight; set => weight = value; }
        public int ColorIndex { get => colorIndex; set { colorIndex = value; rgb = -1; } }
        public Color Color
        {
            get => rgb >= 0 ? Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) : Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
            set { colorIndex = value.ColorMethod == ColorMethod.ByColor ? 256 : value.ColorIndex; rgb = value.ColorMethod == ColorMethod.ByColor ? value.Rgb : -1; }
        }

        internal abstract IEnumerable<Point3d> Outline();

        public Extents3d GeometricExtents
        {
            get
            {
                var pts = Outline().ToList();
                if (pts.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "no extents");
                var e = new Extents3d(pts[0], pts[0]);
                foreach (var p in pts) e.AddPoint(p);
                return e;
            }
        }
    }

    public abstract class Curve : Entity
    {
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double t);
        public Point3d StartPoint => GetPointAtParameter(StartParam);
        public Point3d EndPoint => GetPointAtParameter(EndParam);
        /// <summary>
        /// Every curve except Circle and Polyline reports 0 here, so a closed Ellipse or Spline has
        /// no area, unlike AutoCAD.
        /// </summary>
        public virtual double Area => 0;
        internal override IEnumerable<Point3d> Outline()
        {
            int n = 64;
            // Curve extents here come from 65 sampled points, so the bounds of an arc or ellipse
            // can fall slightly short of the exact ones AutoCAD gives.
            for (int i = 0; i <= n; i++) yield return GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n);
        }
    }

    public sealed class Polyline : Curve
    {
        internal struct V { public double X, Y, B; }
        internal List<V> v = new List<V>();
        internal bool closed;
        internal double elevation;

        public int NumberOfVertices => v.Count;
        public bool Closed { get => closed; set => closed = value; }
        public double Elevation { get => elevation; set => elevation = value; }

        /// <summary>
        /// startWidth and endWidth are dropped here, whereas AutoCAD keeps a start and end width
        /// for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => v.Insert(index, new V { X = pt.X, Y = pt.Y, B = bulge });
        public void RemoveVertexAt(int index) => v.RemoveAt(index);
        public Point2d GetPoint2dAt(int i) => new Point2d(v[i].X, v[i].Y);
        public Point3d GetPoint3dAt(int i) => new Point3d(v[i].X, v[i].Y, elevation);
        public void SetPointAt(int i, Point2d p) => v[i] = new V { X = p.X, Y = p.Y, B = v[i].B };
        public double GetBulgeAt(int i) => v[i].B;
        public void SetBulgeAt(int i, double b) => v[i] = new V { X = v[i].X, Y = v[i].Y, B = b };

        public override double EndParam => closed ? v.Count : Math.Max(0, v.Count - 1);
        public override Point3d GetPointAtParameter(double t)
        {
            int i = Math.Min((int)Math.Floor(t), Math.Max(0, v.Count - 1));
            if (v.Count == 0) return Point3d.Origin;
            var a = v[i % v.Count]; var b = v[(i + 1) % v.Count];
            double f = t - i;
            if (Math.Abs(a.B) < 1e-12 || f == 0) return new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, elevation);
            // along the arc: the centre from the bulge, then the swept angle
            double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), th = 4 * Math.Atan(a.B);
            double h = d * (1 - a.B * a.B) / (4 * a.B), cx = (a.X + b.X) / 2 - (b.Y - a.Y) / d * h, cy = (a.Y + b.Y) / 2 + (b.X - a.X) / d * h;
            double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy)), a0 = Math.Atan2(a.Y - cy, a.X - cx) + th * f;
            return new Point3d(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0), elevation);
        }

        /// <summary>Shoelace area with the circular segment of every bulged edge, measured as if closed.</summary>
        public override double Area
        {
            get
            {
                double s = 0;
                int n = v.Count;
                for (int i = 0; i < n; i++)
                {
                    var a = v[i]; var b = v[(i + 1) % n];
                    s += (a.X * b.Y - b.X * a.Y) / 2;
                    if (Math.Abs(a.B) > 1e-12 && (closed || i < n - 1))
                    {
                        double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), th = 4 * Math.Atan(a.B), r = d / (2 * Math.Sin(Math.Abs(th) / 2));
                        s += r * r / 2 * (th - Math.Sin(th));
                    }
                }
                return Math.Abs(s);
            }
        }

        /// <summary>The polyline moved sideways by distance: positive to the left of its direction. Each corner is mitred.</summary>
        public DBObjectCollection GetOffsetCurves(double distance)
        {
            int n = v.Count, segs = closed ? n : n - 1;
            var lines = new List<(double x0, double y0, double x1, double y1)>();
            for (int i = 0; i < segs; i++)
            {
                var a = v[i]; var b = v[(i + 1) % n];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                double nx = -(b.Y - a.Y) / len * distance, ny = (b.X - a.X) / len * distance;
                lines.Add((a.X + nx, a.Y + ny, b.X + nx, b.Y + ny));
            }
            var o = new Polyline { closed = closed, elevation = elevation, layer = layer };
            for (int i = 0; i < n; i++)
            {
                int prev = closed ? (i - 1 + segs) % segs : i - 1, cur = i < segs ? i : -1;
                var p = prev < 0 ? (lines[cur].x0, lines[cur].y0) : cur < 0 ? (lines[prev].x1, lines[prev].y1) : Meet(lines[prev], lines[cur]);
                // Each bulge is copied unchanged while the points move along each chord's normal,
                // so a bulged edge is offset as if straight, unlike AutoCAD, which offsets arc
                // segments as concentric arcs.
                o.v.Add(new V { X = p.Item1, Y = p.Item2, B = v[i].B });
            }
            return new DBObjectCollection { o };
        }

        static (double, double) Meet((double x0, double y0, double x1, double y1) a, (double x0, double y0, double x1, double y1) b)
        {
            double rx = a.x1 - a.x0, ry = a.y1 - a.y0, sx = b.x1 - b.x0, sy = b.y1 - b.y0, den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-12) return (a.x1, a.y1);
            double t = ((b.x0 - a.x0) * sy - (b.y0 - a.y0) * sx) / den;
            return (a.x0 + t * rx, a.y0 + t * ry);
        }

        internal override IEnumerable<Point3d> Outline() => v.Count > 0 && v.All(x => Math.Abs(x.B) < 1e-12) ? v.Select(x => new Point3d(x.X, x.Y, elevation)) : base.Outline();
        internal override string Dxf => "LWPOLYLINE";
    }

    public sealed class Polyline3d : Curve
    {
        internal List<Point3d> pts = new List<Point3d>();
        internal bool closed;
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { pts.AddRange(vertices); this.closed = closed; }
        public bool Closed { get => closed; set => closed = value; }
        public override double EndParam => closed ? pts.Count : pts.Count - 1;
        public override Point3d GetPointAtParameter(double t)
        {
            int i = Math.Min((int)Math.Floor(t), pts.Count - 1);
            var a = pts[i % pts.Count]; var b = pts[(i + 1) % pts.Count]; double f = t - i;
            return new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
        }
        internal override IEnumerable<Point3d> Outline() => pts;
        internal override string Dxf => "POLYLINE";
    }

    public sealed class Line : Curve
    {
        internal Point3d a, b;
        public Line() { }
        public Line(Point3d start, Point3d end) { a = start; b = end; }
        public override double EndParam => 1;
        public override Point3d GetPointAtParameter(double t) => new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        internal override IEnumerable<Point3d> Outline() => new[] { a, b };
    }

    public sealed class Circle : Curve
    {
        internal Point3d center;
        internal double radius;
        public Circle() { }
        /// <summary>
        /// The normal is ignored here and the circle always lies parallel to the XY plane, whereas
        /// AutoCAD orients it by the normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { this.center = center; this.radius = radius; }
        public Point3d Center { get => center; set => center = value; }
        public double Radius { get => radius; set => radius = value; }
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double t) => new Point3d(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t), center.Z);
        public override double Area => Math.PI * radius * radius;
    }

    public sealed class Arc : Curve
    {
        internal Point3d center;
        internal double radius, start, end;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { this.center = center; this.radius = radius; start = startAngle; end = endAngle; }
        public Point3d Center { get => center; set => center = value; }
        public double Radius { get => radius; set => radius = value; }
        public double StartAngle { get => start; set => start = value; }
        public double EndAngle { get => end; set => end = value; }
        /// <summary>Counter-clockwise from the start angle to the end angle.</summary>
        public double TotalAngle { get { double s = (end - start) % (2 * Math.PI); return s <= 0 ? s + 2 * Math.PI : s; } }
        public override double StartParam => start;
        public override double EndParam => start + TotalAngle;
        public override Point3d GetPointAtParameter(double t) => new Point3d(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t), center.Z);
    }

    public sealed class Ellipse : Curve
    {
        internal Point3d center;
        internal Vector3d major;
        internal double ratio, start, end;
        public Ellipse() { }
        /// <summary>
        /// unitNormal is ignored and the minor axis is built by turning MajorAxis a quarter turn in
        /// the XY plane, so only ellipses lying flat in XY behave as in AutoCAD.
        /// </summary>
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        { this.center = center; major = majorAxis; ratio = radiusRatio; start = startAngle; end = endAngle; }
        public Point3d Center => center;
        public Vector3d MajorAxis => major;
        public double RadiusRatio => ratio;
        public double StartAngle => start;
        public double EndAngle => end;
        public bool Closed => Math.Abs(end - start - 2 * Math.PI) < 1e-9;
        public override double StartParam => start;
        public override double EndParam => end;
        public override Point3d GetPointAtParameter(double t) => new Point3d(
            center.X + Math.Cos(t) * major.X - Math.Sin(t) * major.Y * ratio,
            center.Y + Math.Cos(t) * major.Y + Math.Sin(t) * major.X * ratio, center.Z);
    }

    /// <summary>The stand-in's spline runs straight from fit point to fit point.</summary>
    public sealed class Spline : Curve
    {
        internal List<Point3d> fit = new List<Point3d>();
        public Spline() { }
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { fit.AddRange(fitPoints); }
        public int NumFitPoints => fit.Count;
        public Point3d GetFitPointAt(int i) => fit[i];
        public override double EndParam => fit.Count - 1;
        public override Point3d GetPointAtParameter(double t)
        {
            int i = Math.Min((int)Math.Floor(t), fit.Count - 2);
            var a = fit[i]; var b = fit[i + 1]; double f = t - i;
            return new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
        }
        internal override IEnumerable<Point3d> Outline() => fit;
    }

    public class DBText : Entity
    {
        internal Point3d position;
        internal string text = "";
        internal double height = 2.5;
        internal long style;
        public Point3d Position { get => position; set => position = value; }
        public string TextString { get => text; set => text = value; }
        public double Height { get => height; set => height = value; }
        public ObjectId TextStyleId { get => style == 0 ? ObjectId.Null : new ObjectId(db, style); set => style = value.H; }
        /// <summary>
        /// Text extents here are an estimate, not the font measurement AutoCAD uses: 0.7 heights
        /// per character by one height, so "TEXT" at height 2.5 spans 7 by 2.5.
        /// </summary>
        internal override IEnumerable<Point3d> Outline() => new[] { position, new Point3d(position.X + height * Math.Max(1, text.Length) * 0.7, position.Y + height, position.Z) };
        internal override string Dxf => "TEXT";
    }

    public sealed class AttributeDefinition : DBText
    {
        internal string tag = "", prompt = "";
        public string Tag { get => tag; set => tag = value; }
        public string Prompt { get => prompt; set => prompt = value; }
        internal override string Dxf => "ATTDEF";
    }

    public sealed class AttributeReference : DBText
    {
        internal string tag = "";
        public string Tag { get => tag; set => tag = value; }
        internal override string Dxf => "ATTRIB";
    }

    public sealed class MText : Entity
    {
        internal Point3d location;
        internal string contents = "";
        internal double height = 2.5;
        internal long style;
        public Point3d Location { get => location; set => location = value; }
        public string Contents { get => contents; set => contents = value; }
        public double TextHeight { get => height; set => height = value; }
        public ObjectId TextStyleId { get => style == 0 ? ObjectId.Null : new ObjectId(db, style); set => style = value.H; }
        /// <summary>
        /// The extents here are a fixed box, ten heights wide and one height tall below the
        /// location, whatever the contents are.
        /// </summary>
        internal override IEnumerable<Point3d> Outline() => new[] { location, new Point3d(location.X + height * 10, location.Y - height, location.Z) };
    }

    public sealed class Hatch : Entity
    {
        internal List<List<Point2d>> loops = new List<List<Point2d>>();
        internal string pattern = "SOLID";
        internal double angle, space = 1, elevation;
        public void SetHatchPattern(HatchPatternType type, string name) => pattern = name;
        public string PatternName => pattern;
        public double PatternAngle { get => angle; set => angle = value; }
        public double PatternSpace { get => space; set => space = value; }
        public double Elevation { get => elevation; set => elevation = value; }
        public int NumberOfLoops => loops.Count;
        /// <summary>A loop of vertices; the stand-in keeps bulged edges straight.</summary>
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges) => loops.Add(vertices.ToList());
        /// <summary>
        /// Does nothing here, whereas AutoCAD computes the pattern lines.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        internal IEnumerable<Point2d> LoopPoints => loops.SelectMany(l => l);
        internal override IEnumerable<Point3d> Outline() => LoopPoints.Select(p => new Point3d(p.X, p.Y, elevation));
    }

    public sealed class BlockReference : Entity
    {
        internal Point3d position;
        internal double rotation;
        internal Scale3d scale = new Scale3d(1);
        internal long block;
        internal List<long> atts = new List<long>();

        public BlockReference(Point3d position, ObjectId blockTableRecord) { this.position = position; block = blockTableRecord.H; }
        public Point3d Position { get => position; set => position = value; }
        public double Rotation { get => rotation; set => rotation = value; }
        public Scale3d ScaleFactors { get => scale; set => scale = value; }
        public ObjectId BlockTableRecord => new ObjectId(db, block);
        public string Name => db.Get<BlockTableRecord>(block)?.Name ?? "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        /// <summary>
        /// The extents of a block reference here are only its insertion point, whereas AutoCAD
        /// covers the block's contents, scaled and rotated.
        /// </summary>
        internal override IEnumerable<Point3d> Outline() => new[] { position };
        internal override string Dxf => "INSERT";
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public int Count => owner.atts.Count;
        public ObjectId AppendAttribute(AttributeReference a)
        {
            owner.db.Register(a, owner);
            owner.atts.Add(a.handle);
            return a.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => owner.atts.Select(h => new ObjectId(owner.db, h)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
