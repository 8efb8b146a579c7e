/*
 * Reads and writes the drawing for the plug-in: a plan record kept in the named objects
 * dictionary, closed rings from layer polylines, cellno and frame blocks matched to the polylines
 * that hold them, and block attributes. Geometry goes to the Core by turning each AutoCAD polyline
 * into a Core polyline and flattening it with the shared ValidationOptions tolerances. Submission
 * turns the live database, and optionally the attached files, into the Core's Drawing objects and
 * splits them into the check's files. Marks and ClearMarks draw the findings back on the check
 * layer. Apart from ZoomTo, every method works inside a transaction the caller opens and commits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Obrinia.Core;
using AcEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obrinia.Plugin
{
    /// <summary>The drawing as the plug-in reads and writes it: the plan, the blue line, cells, frames, attributes, and the drawing as the check's files.</summary>
    internal static partial class Cad
    {
        /// <summary>
        /// Default tolerances shared by every geometric call here, so rings, closedness and
        /// point-in-ring tests all use one point tolerance and one arc chord tolerance.
        /// </summary>
        static readonly ValidationOptions Options = new ValidationOptions();
        /// <summary>
        /// Key of the Xrecord in the named objects dictionary that holds the plan; ReadPlan and
        /// WritePlan must agree on its six values and their order.
        /// </summary>
        const string PlanKey = "OBRINIA_PLAN";

        /// <summary>
        /// Layer, block and tag names are compared without regard to case, so pcell and PCELL
        /// match.
        /// </summary>
        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static Pt P(Point3d p) => new Pt(p.X, p.Y);
        /// <summary>
        /// At most two decimals, in invariant culture, with trailing zeros dropped: 2.5 gives "2.5"
        /// and 3.0 gives "3".
        /// </summary>
        static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // ---- the plan, kept in the drawing ----

        public static PlanInfo ReadPlan(Transaction tr, Database db)
        {
            // A missing record, or one with fewer than six values, yields this fresh PlanInfo
            // rather than an error.
            var p = new PlanInfo();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(PlanKey)) return p;
            TypedValue[] v = ((Xrecord)tr.GetObject(nod.GetAt(PlanKey), OpenMode.ForRead)).Data.AsArray();
            if (v.Length < 6) return p;
            // SetUp is stored as a 16-bit integer; Convert.ToInt32 reads it whatever integer width
            // comes back, and only the value 1 means true.
            p.SetUp = Convert.ToInt32(v[0].Value) == 1;
            p.Number = (string)v[1].Value; p.Folder = (string)v[2].Value;
            p.SurveyFile = (string)v[3].Value; p.ParcelFile = (string)v[4].Value;
            p.Scale = Convert.ToInt32(v[5].Value);
            return p;
        }

        public static void WritePlan(Transaction tr, Database db, PlanInfo p)
        {
            // Values go in the order ReadPlan expects: flag, number, folder, survey file, parcel
            // file, scale; null strings are written as empty text.
            var data = new ResultBuffer(new TypedValue((int)DxfCode.Int16, (short)(p.SetUp ? 1 : 0)),
                new TypedValue((int)DxfCode.Text, p.Number ?? ""), new TypedValue((int)DxfCode.Text, p.Folder ?? ""),
                new TypedValue((int)DxfCode.Text, p.SurveyFile ?? ""), new TypedValue((int)DxfCode.Text, p.ParcelFile ?? ""),
                new TypedValue((int)DxfCode.Int32, p.Scale));
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // An existing record is overwritten in place; otherwise a new Xrecord is added to the
            // dictionary and registered with the transaction so it is committed with it.
            if (nod.Contains(PlanKey)) { ((Xrecord)tr.GetObject(nod.GetAt(PlanKey), OpenMode.ForWrite)).Data = data; return; }
            var x = new Xrecord { Data = data };
            nod.SetAt(PlanKey, x);
            tr.AddNewlyCreatedDBObject(x, true);
        }

        // ---- tables and model space ----

        public static BlockTableRecord ModelSpace(Transaction tr, Database db, OpenMode mode)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], mode);
        }

        /// <summary>The model-space entities, open for read.</summary>
        static IEnumerable<AcEntity> Entities(Transaction tr, Database db) =>
            ModelSpace(tr, db, OpenMode.ForRead).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<AcEntity>().ToList();

        /// <summary>
        /// Entities builds its list in full before returning, so callers that erase or add entities
        /// while looping over these results walk a fixed snapshot.
        /// </summary>
        static IEnumerable<Polyline> PolylinesOn(Transaction tr, Database db, string layer) => Entities(tr, db).OfType<Polyline>().Where(p => Is(p.Layer, layer));

        static IEnumerable<BlockReference> Inserts(Transaction tr, Database db, string block) => Entities(tr, db).OfType<BlockReference>().Where(b => Is(b.Name, block));

        /// <summary>The layer, made with this colour when the drawing lacks it.</summary>
        public static ObjectId Layer(Transaction tr, Database db, string name, int color)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as it is; its colour is not changed to the one asked
            // for.
            if (lt.Has(name)) return lt[name];
            // The table is upgraded to write only when a layer has to be added.
            lt.UpgradeOpen();
            var l = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, (short)color) };
            ObjectId id = lt.Add(l);
            tr.AddNewlyCreatedDBObject(l, true);
            return id;
        }

        public static void ToLayer(Transaction tr, Database db, AcEntity e, string layer)
        {
            // Makes sure the target layer exists, with colour 7 if made here; UpgradeOpen is
            // called on the entity, so it is expected open for read.
            Layer(tr, db, layer, 7);
            e.UpgradeOpen();
            e.Layer = layer;
        }

        /// <summary>A new polyline through the points, straight from one to the next.</summary>
        static Polyline Poly(IEnumerable<Pt> pts, bool closed)
        {
            var pl = new Polyline { Closed = closed };
            // Each vertex is appended at the end with zero bulge and zero widths, so the points
            // are joined by straight segments in the given order.
            foreach (Pt p in pts) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
            return pl;
        }

        static AcEntity Add(Transaction tr, Database db, AcEntity e)
        {
            // Appends a new entity to model space and registers it with the transaction, which
            // then owns it until commit or abort.
            ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return e;
        }

        // ---- geometry through the Core ----

        /// <summary>The polyline as the Core reads an LWPOLYLINE.</summary>
        static Core.Polyline ToCore(Polyline pl)
        {
            // A lightweight polyline has one elevation for all vertices, so it becomes every
            // vertex's Z and the source of MaxAbsZ; bulges are kept with each vertex.
            var c = new Core.Polyline { Type = "LWPOLYLINE", ClosedFlag = pl.Closed, MaxAbsZ = Math.Abs(pl.Elevation) };
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d v = pl.GetPoint2dAt(i);
                c.Vertices.Add(new Vertex(v.X, v.Y, pl.GetBulgeAt(i), pl.Elevation));
                c.Points.Add(new Pt(v.X, v.Y));
            }
            return c;
        }

        /// <summary>
        /// Arcs are broken into chords within the shared arc chord tolerance.
        /// </summary>
        static List<Pt> Ring(Polyline pl) => Geo.Flatten(ToCore(pl), Options.ArcChordTolerance, true);

        public static double Area(Polyline pl) => Geo.Area(ToCore(pl));

        /// <summary>The closed pgvul1 rings; open counts the pgvul1 polylines that are not closed.</summary>
        public static List<List<Pt>> Blue(Transaction tr, Database db, out int open)
        {
            var rings = new List<List<Pt>>();
            open = 0;
            // Closedness is judged by Geo.IsClosed with the point tolerance, not read from
            // pl.Closed; each polyline that fails adds one to open and gives no ring.
            foreach (Polyline pl in PolylinesOn(tr, db, "pgvul1"))
                if (Geo.IsClosed(ToCore(pl), Options.PointTolerance)) rings.Add(Ring(pl)); else open++;
            return rings;
        }

        // ---- attributes ----

        public static string Attr(Transaction tr, BlockReference b, string tag)
        {
            // The first attribute whose tag matches, ignoring case, wins; null when none does, so
            // callers add ?? "" before using the text.
            foreach (ObjectId id in b.AttributeCollection)
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference a && Is(a.Tag, tag)) return a.TextString;
            return null;
        }

        /// <summary>Writes the attribute; a block without that tag gets it.</summary>
        public static void SetAttr(Transaction tr, BlockReference b, string tag, string value)
        {
            foreach (ObjectId id in b.AttributeCollection)
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference a && Is(a.Tag, tag))
                { a.UpgradeOpen(); a.TextString = value; return; }
            // No tag matched: a new attribute reference is added to this insert only, at its
            // insertion point and on its layer; the block definition is left as it is.
            b.UpgradeOpen();
            var n = new AttributeReference { Tag = tag, TextString = value, Position = b.Position, Layer = b.Layer };
            b.AttributeCollection.AppendAttribute(n);
            tr.AddNewlyCreatedDBObject(n, true);
        }

        // ---- cells and frames ----

        /// <summary>One cell per pcell polyline, with the cellno block inside it, and one per cellno block outside every pcell.</summary>
        public static List<CellRef> Cells(Transaction tr, Database db)
        {
            // Blocks are read once up front; used records which cellno blocks a pcell has claimed,
            // so each block belongs to at most one cell.
            var blocks = Inserts(tr, db, "cellno").ToList();
            var used = new HashSet<ObjectId>();
            var cells = new List<CellRef>();
            foreach (Polyline pl in PolylinesOn(tr, db, "pcell"))
            {
                List<Pt> ring = Ring(pl);
                // A ring with fewer than three points gets no block; otherwise the first unclaimed
                // block, in model-space order, whose position is strictly inside the ring
                // (PointInRing returning 1) is taken.
                BlockReference b = ring.Count < 3 ? null : blocks.FirstOrDefault(x => !used.Contains(x.ObjectId) && Geo.PointInRing(P(x.Position), ring, Options.PointTolerance) == 1);
                if (b != null) used.Add(b.ObjectId);
                // The cell's point is the block's position, else the ring's label point, else the
                // default point for an empty ring. Example: pcell polylines A and B with three
                // cellno blocks, one inside each and one outside both, give three cells, the third
                // with no polyline.
                cells.Add(Cell(tr, b, pl.ObjectId, ring, Area(pl), b != null ? P(b.Position) : ring.Count > 0 ? Core.Cells.LabelPoint(ring) : default));
            }
            // Blocks no pcell claimed still become cells, with a null polyline and ring; their
            // area is the AREA attribute read in invariant culture, or 0 when missing or not a
            // number.
            foreach (BlockReference b in blocks.Where(x => !used.Contains(x.ObjectId)))
                cells.Add(Cell(tr, b, ObjectId.Null, null, double.TryParse(Attr(tr, b, "AREA"), NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : 0, P(b.Position)));
            return cells;
        }

        /// <summary>
        /// No is the trimmed CELLNO text or empty; Code parses CODE with NumberStyles.None, so only
        /// plain digits count: "12" gives 12, while " 12", "-3" or a missing attribute give null.
        /// </summary>
        static CellRef Cell(Transaction tr, BlockReference b, ObjectId poly, List<Pt> ring, double area, Pt at) => new CellRef
        {
            Poly = poly, Block = b?.ObjectId ?? ObjectId.Null, Ring = ring, Area = area, At = at,
            No = b == null ? "" : (Attr(tr, b, "CELLNO") ?? "").Trim(),
            Code = b != null && int.TryParse(Attr(tr, b, "CODE"), NumberStyles.None, CultureInfo.InvariantCulture, out int code) ? code : (int?)null,
        };

        /// <summary>Each frame polyline on the layer, with its block inside it, or null.</summary>
        public static List<Tuple<Polyline, BlockReference>> Frames(Transaction tr, Database db, string layer, string block)
        {
            // Unlike Cells, no block is marked used, so one block inside two overlapping frames is
            // paired with both; a frame with no block inside gets null as its second item.
            var blocks = Inserts(tr, db, block).ToList();
            return PolylinesOn(tr, db, layer).Select(pl =>
            {
                List<Pt> ring = Ring(pl);
                return Tuple.Create(pl, ring.Count < 3 ? null : blocks.FirstOrDefault(b => Geo.PointInRing(P(b.Position), ring, Options.PointTolerance) == 1));
            }).ToList();
        }

        // ---- the check ----

        /// <summary>
        /// The live drawing as the check's files, read as DxfReader reads the same drawing from DXF,
        /// split by layer under the plan's file base. Entities on no file's layer go to stray. With
        /// withAttached, the surveyor's files stand for their kinds under their own names; one that
        /// can't be read is named in unread.
        /// </summary>
        public static Submission Submission(Transaction tr, Database db, PlanInfo plan, bool withAttached, List<Core.Entity> stray, List<string> unread)
        {
            // The live drawing is read with an empty file name and split by layer; entities whose
            // layer belongs to no file are added to the caller's stray list.
            Submission s = Files.Split(Read(tr, db, ""), plan.FileBase, stray);
            if (!withAttached) return s;
            // Each attached file is tried on its own: an empty path is skipped, and one that fails
            // adds its name and the error message to unread while the rest go on.
            foreach (var (file, kind) in new[] { (plan.SurveyFile, FileKind.Survey), (plan.ParcelFile, FileKind.Parcel) })
            {
                if (string.IsNullOrEmpty(file)) continue;
                try
                {
                    // A side database with no default drawing, opened for read with sharing;
                    // disposing it releases the file.
                    using (var other = new Database(false, true))
                    {
                        other.ReadDwgFile(file, FileOpenMode.OpenForReadAndAllShare, true, "");
                        using (Transaction t2 = other.TransactionManager.StartTransaction())
                        {
                            // The drawing is named after the file, and its kind is set from the
                            // plan slot it came from.
                            Drawing d = Read(t2, other, Path.GetFileName(file));
                            d.Kind = kind;
                            s.Add(d);
                            t2.Commit();
                        }
                    }
                }
                catch (System.Exception e) { unread.Add(Path.GetFileName(file) + ": " + e.Message); }
            }
            return s;
        }

        static Drawing Read(Transaction tr, Database db, string name)
        {
            // AcadVersion is always this fixed string, whatever version the database has; only
            // unit precision and insertion units come from the database.
            var d = new Drawing { FileName = name, AcadVersion = "AC1018", LuPrec = db.Luprec, InsUnits = (int)db.Insunits };
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                d.Layers[l.Name] = new LayerInfo { Name = l.Name, Frozen = l.IsFrozen, Locked = l.IsLocked, Off = l.IsOff };
            }
            foreach (ObjectId id in (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
            {
                var t = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                d.StyleFonts[t.Name] = t.FileName;
            }
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // Names starting with * are skipped, which leaves out the model and paper space
                // records and anonymous blocks; each kept definition lists its attribute
                // definition tags.
                if (b.Name.StartsWith("*")) continue;
                var def = new BlockDef { Name = b.Name, IsXref = b.IsFromExternalReference };
                foreach (ObjectId e in b)
                    if (tr.GetObject(e, OpenMode.ForRead) is AttributeDefinition a) def.AttTags.Add(a.Tag);
                d.Blocks[b.Name] = def;
            }
            // Only model-space entities are converted, in model-space order.
            foreach (AcEntity e in Entities(tr, db)) d.Entities.Add(ToCore(tr, e));
            return d;
        }

        /// <summary>The 3D polyline's vertices, one at each whole parameter.</summary>
        static IEnumerable<Point3d> Vertices(Polyline3d p3) =>
            Enumerable.Range(0, (int)Math.Round(p3.Closed ? p3.EndParam : p3.EndParam + 1)).Select(i => p3.GetPointAtParameter(i));

        /// <summary>
        /// A null style id reads as STANDARD.
        /// </summary>
        static string StyleName(Transaction tr, ObjectId style) =>
            style.IsNull ? "STANDARD" : ((TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead)).Name;

        /// <summary>One entity as DxfReader would read it: its DXF name, handle, layer, properties, and the points DXF gives it.</summary>
        static Core.Entity ToCore(Transaction tr, AcEntity e)
        {
            Core.Entity c;
            var pts = new List<Point3d>();
            switch (e)
            {
                case Polyline pl:
                    c = ToCore(pl);
                    break;
                case Polyline3d p3:
                    var p = new Core.Polyline { ClosedFlag = p3.Closed, Is3D = true };
                    // Vertices yields one point per vertex: an open polyline with four vertices
                    // has EndParam 3 and a closed one EndParam 4, and both give four points, the
                    // closing point not repeated.
                    foreach (Point3d v in Vertices(p3))
                    {
                        p.Vertices.Add(new Vertex(v.X, v.Y, 0, v.Z));
                        p.Points.Add(P(v));
                        p.MaxAbsZ = Math.Max(p.MaxAbsZ, Math.Abs(v.Z));
                    }
                    c = p;
                    break;
                case BlockReference b:
                    // Rotation is turned from radians into degrees; each attribute carries its
                    // tag, text and style name.
                    var ins = new Insert { Name = b.Name, X = b.Position.X, Y = b.Position.Y, Rotation = b.Rotation * 180 / Math.PI };
                    foreach (ObjectId id in b.AttributeCollection)
                        if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference a) ins.Attribs.Add(new Attrib(a.Tag, a.TextString, StyleName(tr, a.TextStyleId)));
                    pts.Add(b.Position);
                    c = ins;
                    break;
                case DBText t:
                    c = new TextEntity { Value = t.TextString, Style = StyleName(tr, t.TextStyleId) };
                    pts.Add(t.Position);
                    break;
                case MText m:
                    c = new TextEntity { Value = m.Contents, Style = StyleName(tr, m.TextStyleId) };
                    pts.Add(m.Location);
                    break;
                // Lines give both ends; circles, arcs and ellipses give only their centre.
                case Line l: c = new Core.Entity(); pts.Add(l.StartPoint); pts.Add(l.EndPoint); break;
                case Circle ci: c = new Core.Entity(); pts.Add(ci.Center); break;
                case Arc ar: c = new Core.Entity(); pts.Add(ar.Center); break;
                case Ellipse el: c = new Core.Entity(); pts.Add(el.Center); break;
                case Spline sp:
                    c = new Core.Entity();
                    // Only fit points are taken, so a spline defined by control points alone adds
                    // no point.
                    for (int i = 0; i < sp.NumFitPoints; i++) pts.Add(sp.GetFitPointAt(i));
                    break;
                case Hatch h:
                    c = new Core.Entity();
                    // A hatch with loops gives the two corners of its extents; one without loops
                    // gives none.
                    if (h.NumberOfLoops > 0) { Extents3d x = h.GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); }
                    break;
                default: c = new Core.Entity(); break;
            }
            // For the polyline cases this list is empty, as their points were added by the
            // converters above.
            foreach (Point3d q in pts)
            {
                c.Points.Add(P(q));
                c.MaxAbsZ = Math.Max(c.MaxAbsZ, Math.Abs(q.Z));
            }
            // Type is set from the DXF class name for every case, overwriting the type the
            // polyline converter set.
            c.Type = e.ObjectId.ObjectClass.DxfName;
            c.Handle = e.Handle.ToString();
            c.Layer = e.Layer;
            c.Color = e.ColorIndex;
            c.Linetype = e.Linetype;
            c.LineWeight = (int)e.LineWeight;
            return c;
        }

        /// <summary>Each finding's shape, or a small circle at its point, on the check layer; earlier marks go first.</summary>
        public static void Marks(Transaction tr, Database db, List<Finding> findings)
        {
            // Marks from an earlier run are erased first; the check layer gets colour 1 if it has
            // to be made.
            ClearMarks(tr, db);
            Layer(tr, db, Files.CheckLayer, 1);
            foreach (Finding f in findings)
            {
                // A shape needs three points to become a closed polyline; otherwise a finding with
                // both X and Y gets a circle of radius 1, and one with neither gets no mark.
                if (f.Shape != null && f.Shape.Count >= 3)
                {
                    Polyline pl = Poly(f.Shape, true);
                    pl.Layer = Files.CheckLayer;
                    Add(tr, db, pl);
                }
                else if (f.X.HasValue && f.Y.HasValue)
                    Add(tr, db, new Circle(new Point3d(f.X.Value, f.Y.Value, 0), Vector3d.ZAxis, 1) { Layer = Files.CheckLayer });
            }
        }

        public static void ClearMarks(Transaction tr, Database db)
        {
            // Every model-space entity on the check layer is erased, whatever made it.
            foreach (AcEntity e in Entities(tr, db).Where(e => Is(e.Layer, Files.CheckLayer)))
            { e.UpgradeOpen(); e.Erase(); }
        }

        public static void ZoomTo(Editor ed, Extents3d box)
        {
            ViewTableRecord v = ed.GetCurrentView();
            v.CenterPoint = new Point2d((box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2);
            // The view is 1.5 times the box, at least 1 unit each way so a point-sized box still
            // gives a view. Example: a box from (0,0) to (10,4) gives centre (5,2), width 15 and
            // height 6.
            v.Width = Math.Max(1, (box.MaxPoint.X - box.MinPoint.X) * 1.5);
            v.Height = Math.Max(1, (box.MaxPoint.Y - box.MinPoint.Y) * 1.5);
            ed.SetCurrentView(v);
        }
    }
}
