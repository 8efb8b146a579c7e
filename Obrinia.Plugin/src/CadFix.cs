/*
 * Mends the drawing for findings that name an entity by handle. CanFix picks the rules that have a
 * fix, and Change finds the entity, refuses one on a locked layer and makes the rule's change
 * inside the caller's transaction. Apply commits that change only when Change reports one. Preview
 * runs the same change in a transaction it never commits and outlines the entity before and what
 * was made after. It then draws those outlines in a second, committed transaction on the preview
 * layer, for ErasePreview to remove later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obrinia.Core;
using AcEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obrinia.Plugin
{
    /// <summary>Fixes: the findings that name an entity and that the drawing can mend.</summary>
    internal static partial class Cad
    {
        /// <summary>What a geometric fix would do, drawn on the preview layer: the entity in red, what replaces it in green.</summary>
        public sealed class FixPreview
        {
            /// <summary>
            /// Locked is set when the entity sits on a locked layer; What is the change's
            /// description, null when there is nothing to do.
            /// </summary>
            public bool Locked;
            public string What;
            /// <summary>
            /// Ids are the preview polylines drawn, kept for ErasePreview; Box is the union of
            /// their extents, null when nothing was drawn.
            /// </summary>
            public List<ObjectId> Ids = new List<ObjectId>();
            public Extents3d? Box;
        }

        /// <summary>
        /// Rule ids that have a fix; a rule missing from this set is never fixed, even where Change
        /// has a case for it.
        /// </summary>
        static readonly HashSet<string> Fixable = new HashSet<string>
        {
            "GEN-07", "GEN-09", "INT-19", "GEN-11", "GEN-08", "GV-02", "PC-12", "CNV-10",
            "CNV-09", "TXT-03", "TXT-04", "EN-01", "PC-11", "INT-18", "TXT-06", "GEN-14",
        };

        /// <summary>
        /// A finding is fixable only when it carries a handle and its rule is listed; EN-01 counts
        /// only at warning severity.
        /// </summary>
        public static bool CanFix(Finding f) =>
            !string.IsNullOrEmpty(f.Handle) && Fixable.Contains(f.RuleId) && (f.RuleId != "EN-01" || f.Severity == Severity.Warning);

        public static string Apply(Database db, Finding f, out bool locked)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The transaction is committed only when Change returns a description; otherwise
                // disposing it undoes whatever Change touched.
                string what = Change(tr, db, f, new List<AcEntity>(), out locked);
                if (what != null) tr.Commit();
                return what;
            }
        }

        public static FixPreview Preview(Database db, Finding f)
        {
            var p = new FixPreview();
            var red = new List<List<Point3d>>();
            var green = new List<List<Point3d>>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // the fix is made, measured and then undone with the transaction
                AcEntity e = Find(tr, db, f);
                if (e != null) red.Add(Outline(e));
                var made = new List<AcEntity>();
                p.What = Change(tr, db, f, made, out p.Locked);
                // Only made entities still standing are outlined; leaving this block without
                // Commit aborts the transaction, so the drawing is as before and only these point
                // lists remain.
                green.AddRange(made.Where(m => !m.IsErased).Select(Outline));
            }
            // With no change to show, nothing is drawn and the preview has no ids and no box.
            if (p.What == null) return p;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The preview layer gets colour 8 if made here; the old shape is drawn in colour 1
                // and the new in colour 3, as open polylines through the outline points with Z
                // dropped.
                Layer(tr, db, Files.PreviewLayer, 8);
                foreach (var (lines, color) in new[] { (red, 1), (green, 3) })
                    foreach (List<Point3d> pts in lines.Where(l => l.Count > 0))
                    {
                        Polyline pl = Poly(pts.Select(P), false);
                        pl.Layer = Files.PreviewLayer;
                        pl.ColorIndex = color;
                        p.Ids.Add(Add(tr, db, pl).ObjectId);
                        Extents3d x = pl.GeometricExtents;
                        // Extents3d is a struct, so the box is copied, widened and stored back.
                        if (p.Box == null) p.Box = x; else { Extents3d b = p.Box.Value; b.AddExtents(x); p.Box = b; }
                    }
                tr.Commit();
            }
            return p;
        }

        public static void ErasePreview(Database db, IEnumerable<ObjectId> ids)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Ids already erased are skipped.
                foreach (ObjectId id in ids.Where(i => !i.IsErased)) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
        }

        /// <summary>The entity the finding's handle names in this drawing, or null.</summary>
        public static AcEntity Find(Transaction tr, Database db, Finding f) =>
            long.TryParse(f.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && db.TryGetObjectId(new Handle(h), out ObjectId id)
                ? tr.GetObject(id, OpenMode.ForRead) as AcEntity : null;

        static List<Point3d> Outline(AcEntity e)
        {
            if (e is Curve c)
            {
                // A curve is sampled at 65 evenly spaced parameters, 64 steps from start to end; a
                // closed 2D or 3D polyline gets its first point again so the outline ends where it
                // began.
                var pts = Enumerable.Range(0, 65).Select(i => c.GetPointAtParameter(c.StartParam + (c.EndParam - c.StartParam) * i / 64)).ToList();
                if (e is Polyline pl && pl.Closed || e is Polyline3d p3 && p3.Closed) pts.Add(pts[0]);
                return pts;
            }
            // Any other entity is outlined by the rectangle of its extents at Z 0, five points
            // with the first repeated.
            Extents3d x = e.GeometricExtents;
            return new List<Point3d> { x.MinPoint, new Point3d(x.MaxPoint.X, x.MinPoint.Y, 0), x.MaxPoint, new Point3d(x.MinPoint.X, x.MaxPoint.Y, 0), x.MinPoint };
        }

        /// <summary>Makes the fix inside the transaction; what it made or changed goes to made. Null when there is nothing to change.</summary>
        static string Change(Transaction tr, Database db, Finding f, List<AcEntity> made, out bool locked)
        {
            locked = false;
            // Find reads the handle as hexadecimal; a handle that does not parse or names no
            // object gives null, and so does an object that is not an entity.
            AcEntity e = Find(tr, db, f);
            if (e == null || !CanFix(f)) return null;
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // A locked layer stops the fix before anything changes, with locked set; a layer
            // missing from the table counts as unlocked.
            if (lt.Has(e.Layer) && ((LayerTableRecord)tr.GetObject(lt[e.Layer], OpenMode.ForRead)).IsLocked) { locked = true; return null; }
            switch (f.RuleId)
            {
                case "GEN-07": return Replace(tr, db, e, made);
                case "GEN-09": return Flatten(tr, db, e, made);
                case "INT-19":
                    if (!(e is Polyline open) || open.Closed) return null;
                    // When Close does not mend the polyline, the Closed flag is set instead.
                    if (!Close(open, Options.PointTolerance)) { open.UpgradeOpen(); open.Closed = true; }
                    made.Add(open);
                    return "פוליליין נסגר";
                case "GEN-11": case "GEN-08": case "GV-02": case "PC-12":
                    // These rules are fixed by erasing the entity; the description names its DXF
                    // type and layer.
                    e.UpgradeOpen(); e.Erase();
                    return e.ObjectId.ObjectClass.DxfName + " נמחק מ-" + e.Layer;
                case "CNV-10": return TextToBlock(tr, db, e, made);
                case "GEN-14":
                    if (!(e is Polyline dup)) return null;
                    // The vertex count before and after tells whether Dedupe removed anything;
                    // nothing removed gives null, so Apply does not commit.
                    int before = dup.NumberOfVertices;
                    Dedupe(dup);
                    return dup.NumberOfVertices < before ? "קודקודים כפולים הוסרו" : null;
                case "PC-11":
                    if (!(e is BlockReference g)) return null;
                    // SLASH is derived from GUSH_SUFFI; when it already holds that value nothing
                    // changes, otherwise SetAttr writes it, adding the attribute if the insert
                    // lacks it.
                    string slash = Fixes.Slash(Attr(tr, g, "GUSH_SUFFI"));
                    if ((Attr(tr, g, "SLASH") ?? "") == slash) return null;
                    SetAttr(tr, g, "SLASH", slash);
                    return "SLASH תוקן";
                // The remaining listed rules are attribute text fixes.
                default: return Text(tr, e, f);
            }
        }

        /// <summary>The text fixes, on the attribute the finding names.</summary>
        static string Text(Transaction tr, AcEntity e, Finding f)
        {
            if (!(e is BlockReference b)) return null;
            // Each rule maps to one text function; a rule with no entry gives no fix.
            Func<string, string> fix = f.RuleId switch
            {
                "CNV-09" => Fixes.CleanText, "TXT-03" => Fixes.NoFinalStop, "TXT-04" => Fixes.NoParens,
                "EN-01" => Fixes.ZeroToEmpty, "INT-18" => HebrewFix.DosToWindows, "TXT-06" => HebrewFix.ToStored, _ => null,
            };
            if (fix == null) return null;
            var done = new List<string>();
            foreach (ObjectId id in b.AttributeCollection)
            {
                var a = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
                string v = a.TextString, n = fix(v);
                // An attribute changes only when the message names it, as TAG= for EN-01 and as
                // BLOCK.TAG otherwise, and the fix alters its text.
                if (!Names(f.Message, f.RuleId == "EN-01" ? a.Tag + "=" : b.Name + "." + a.Tag) || n == v) continue;
                a.UpgradeOpen();
                a.TextString = n;
                done.Add(a.Tag);
            }
            // The description gives the block name and the tags changed; null when none changed.
            return done.Count == 0 ? null : b.Name + "." + string.Join(", ", done) + " תוקן";
        }

        /// <summary>True when the message names this key, not a longer one that starts with it.</summary>
        static bool Names(string message, string key)
        {
            int i = message.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            // Only the first occurrence is looked at, ignoring case. A key ending in = matches
            // there; any other key must end the message or be followed by something other than a
            // letter, digit or underscore. Example: B.AREA matches in "B.AREA is empty" but not in
            // "B.AREA_2 is empty".
            return i >= 0 && (key.EndsWith("=") || i + key.Length == message.Length || !char.IsLetterOrDigit(message[i + key.Length]) && message[i + key.Length] != '_');
        }

        /// <summary>A polyline on the same layer in place of a circle, arc, ellipse or spline.</summary>
        static string Replace(Transaction tr, Database db, AcEntity e, List<AcEntity> made)
        {
            var pl = new Polyline();
            switch (e)
            {
                case Circle c:
                    // A circle becomes a closed polyline through Fixes.Circle's vertices, each
                    // with its bulge.
                    foreach (Vertex v in Fixes.Circle(P(c.Center), c.Radius)) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(v.X, v.Y), v.Bulge, 0, 0);
                    pl.Closed = true;
                    break;
                case Arc a:
                    // An arc becomes two vertices, start and end, with the bulge for its total
                    // angle on the first.
                    pl.AddVertexAt(0, new Point2d(a.StartPoint.X, a.StartPoint.Y), Fixes.ArcBulge(a.TotalAngle, false), 0, 0);
                    pl.AddVertexAt(1, new Point2d(a.EndPoint.X, a.EndPoint.Y), 0, 0, 0);
                    break;
                case Ellipse _:
                case Spline _:
                    var c2 = (Curve)e;
                    // Ellipses and splines are sampled within the arc chord tolerance and joined
                    // by straight segments; the result is closed when the curve's ends lie within
                    // 1e-9.
                    bool closed = c2.StartPoint.GetDistanceTo(c2.EndPoint) < 1e-9;
                    pl = Poly(Fixes.Flat(Fixes.Sample(t => P(c2.GetPointAtParameter(t)), c2.StartParam, c2.EndParam, Options.ArcChordTolerance), closed), closed);
                    break;
                default: return null;
            }
            // Only the layer carries over; the new polyline is added before the source is erased,
            // and the type name is read before the erase.
            pl.Layer = e.Layer;
            made.Add(Add(tr, db, pl));
            string type = e.ObjectId.ObjectClass.DxfName;
            e.UpgradeOpen(); e.Erase();
            return type + " הומר לפוליליין";
        }

        /// <summary>A flat polyline at elevation 0 in place of the 3D one.</summary>
        static string Flatten(Transaction tr, Database db, AcEntity e, List<AcEntity> made)
        {
            if (e is Polyline lw)
            {
                // A lightweight polyline already at elevation 0 has nothing to fix; otherwise it
                // is lowered in place and counted as made so the preview outlines it.
                if (lw.Elevation == 0) return null;
                lw.UpgradeOpen(); lw.Elevation = 0;
                made.Add(lw);
                return "הפוליליין הונח בגובה 0";
            }
            if (!(e is Polyline3d p3)) return null;
            // A 3D polyline is replaced by a straight-segment polyline through its vertices, Z
            // dropped, keeping its closed flag and layer.
            Polyline pl = Poly(Vertices(p3).Select(P), p3.Closed);
            pl.Layer = p3.Layer;
            made.Add(Add(tr, db, pl));
            p3.UpgradeOpen(); p3.Erase();
            return "POLYLINE תלת-ממדי הומר לפוליליין שטוח";
        }

        /// <summary>A TEXT or MTEXT into the text block its lines call for, on stxt; more than three lines have no fix.</summary>
        static string TextToBlock(Transaction tr, Database db, AcEntity e, List<AcEntity> made)
        {
            string text; Point3d at;
            if (e is MText m) { text = m.Contents; at = m.Location; }
            else if (e is DBText t) { text = t.TextString; at = t.Position; }
            else return null;
            // Fixes.TextBlock picks the block from the lines; null means no block fits and nothing
            // changes.
            List<string> lines = Fixes.Lines(text);
            string block = Fixes.TextBlock(lines);
            if (block == null) return null;
            // Tag i of the catalog block gets line i and any extra tags get empty text. Example:
            // two lines and three tags leave the third tag empty.
            string[] tags = Core.Catalog.Block(FileKind.Entity, block).Tags;
            // The block goes on stxt at the text's insertion point, at the scale read from the
            // drawing's plan record.
            BlockReference b = Insert(tr, db, FileKind.Entity, block, "stxt", P(at), ReadPlan(tr, db).Scale,
                tags.Select((tag, i) => (tag, i < lines.Count ? lines[i] : "")).ToArray());
            made.Add(b);
            string type = e.ObjectId.ObjectClass.DxfName;
            // The source text is erased only after the block is in place.
            e.UpgradeOpen(); e.Erase();
            return type + " הומר לבלוק " + block;
        }
    }
}
