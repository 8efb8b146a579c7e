/*
 * Builds a drawing that raises every finding the Cad repair routines serve, then tests them in
 * four ways. It runs the full pass that applies each finding, previewing those that need approval,
 * and rechecks. It checks the exact change each routine makes, the refusal on a locked layer, and
 * the pure text, Hebrew and geometry helpers in Fixes and HebrewFix. Findings come from
 * Validator.Run over Cad.Submission and reach their entity through the hex handle they carry, so
 * Apply needs findings taken from the current database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obrinia.Core;
using Obrinia.Plugin;
using Xunit;
using static Obrinia.Tests.Acad;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obrinia.Tests
{
    /// <summary>MVTFIX on the stand-in, as Flows.FixPending joins it.</summary>
    public class FixTests
    {
        /// <summary>
        /// Runs the checker over the live database, so each call sees every change made so far.
        /// </summary>
        static List<Finding> Check(Database db) =>
            Validator.Run(In(db, tr => Cad.Submission(tr, db, Cad.ReadPlan(tr, db), true, new List<Core.Entity>(), new List<string>())));

        /// <summary>
        /// Inserts the named block at X+1, Y+1 on the given layer and sets attributes from
        /// tag/value pairs. An odd number of strings would index past the end.
        /// </summary>
        static BlockReference Block(Transaction tr, Database db, string name, string layer, params string[] tagValues)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var b = Add(tr, db, new BlockReference(new Point3d(X + 1, Y + 1, 0), bt[name]) { Layer = layer });
            for (int i = 0; i < tagValues.Length; i += 2) Cad.SetAttr(tr, b, tagValues[i], tagValues[i + 1]);
            return b;
        }

        /// <summary>A set-up drawing with a finding of each kind the fixes serve.</summary>
        static Database Faulty()
        {
            var db = NewDb();
            Setup(db);
            In(db, tr =>
            {
                // A circle of radius 2, an arc of radius 3 over a quarter turn, and an ellipse
                // with major 4 and ratio 0.5. The later test checks the areas and bulges of the
                // polylines they become.
                Add(tr, db, new Circle(new Point3d(X + 5, Y + 5, 0), Vector3d.ZAxis, 2) { Layer = "pbitul" });
                Add(tr, db, new Arc(new Point3d(X, Y, 0), 3, 0, Math.PI / 2) { Layer = "likb" });
                Add(tr, db, new Ellipse(new Point3d(X, Y, 0), Vector3d.ZAxis, new Vector3d(4, 0, 0), 0.5, 0, 2 * Math.PI) { Layer = "pbitul" });
                Add(tr, db, new Spline(new Point3dCollection { new Point3d(X, Y, 0), new Point3d(X + 5, Y + 2, 0), new Point3d(X + 9, Y, 0) }, 3, 0) { Layer = "likb" });
                // The 3D polyline has z values 1 and 2, which GEN-09 flattens.
                Add(tr, db, new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection { new Point3d(X, Y, 1), new Point3d(X + 3, Y, 2) }, false) { Layer = "likb" });
                // An open square, a 0.05-long segment and a path with a repeated vertex give the
                // polyline findings.
                Poly(tr, db, "pmig", false, X, Y, X + 10, Y, X + 10, Y + 10, X, Y + 10);
                Poly(tr, db, "likb", false, X, Y, X + 0.05, Y);
                Poly(tr, db, "likb", false, X, Y, X + 10, Y, X + 10, Y, X + 10, Y + 10);
                var h = Add(tr, db, new Hatch { Layer = "pbitul" });
                h.AppendLoop(HatchLoopTypes.Default, new Point2dCollection { new Point2d(X, Y), new Point2d(X + 1, Y), new Point2d(X + 1, Y + 1) }, new DoubleCollection { 0, 0, 0 });
                Rect(tr, db, "pgvul2", X, Y, X + 1, Y + 1);
                Rect(tr, db, "1620", X, Y, X + 1, Y + 1);
                // The MTEXT has two lines, the first wrapped in a font group. The DBText has four
                // \P lines, and no text block takes four.
                Add(tr, db, new MText { Location = new Point3d(X, Y, 0), Contents = "{\\fArial;שם}\\Pשורה", Layer = "stxt" });
                Add(tr, db, new DBText { Position = new Point3d(X, Y, 0), TextString = "1\\P2\\P3\\P4", Layer = "stxt" });
                // Attribute values shaped for the text rules: parentheses, a leading \L code, a
                // final stop, characters from the 0x80 range, and rozeta and 1601 values for the
                // field rules.
                Block(tr, db, "txt1", "stxt", "333", "(א)");
                Block(tr, db, "shem", "stxt", "222", "\\Lשם");
                Block(tr, db, "txt2", "stxt", "555", ".םולש", "666", "שלום");
                Block(tr, db, "txt3", "stxt", "777", "\u0080\u0081\u0082");
                Block(tr, db, "rozeta", "srozeta", "ROADNO", "1", "KBR", "0", "KBL", "00", "WIDTH", "x");
                Block(tr, db, "1601", "1601", "LOT_NUM", "5", "GUSH_SUFFI", "", "SLASH", "/", "STATUS", "6", "LEGAL_AREA", "", "ANALYTIC", "0");
            });
            return db;
        }

        /// <summary>
        /// The rule IDs expected among the findings Cad.CanFix accepts on Faulty. Order does not
        /// matter, since the test sorts both sides.
        /// </summary>
        static readonly string[] Served = { "GEN-07", "GEN-09", "INT-19", "GEN-11", "GEN-08", "GV-02", "PC-12", "CNV-10", "CNV-09", "TXT-03", "TXT-04", "EN-01", "PC-11", "INT-18", "TXT-06", "GEN-14" };

        [Fact]
        public void Fix_run_applies_previews_and_the_recheck_confirms()
        {
            var db = Faulty();
            var before = Check(db);
            var rows = before.Where(Cad.CanFix).ToList();
            Assert.Equal(Served.OrderBy(x => x), rows.Select(r => r.RuleId).Distinct().OrderBy(x => x));
            var done = new List<string>();
            // rules that need no approval first, without a preview
            foreach (var f in rows.Where(r => !Fixes.NeedsApproval(r.RuleId)))
                if (Cad.Apply(db, f, out bool locked) is string w) done.Add(w);
            // A preview with no What means an earlier change already resolved the finding, so that
            // row is skipped.
            foreach (var f in rows.Where(r => Fixes.NeedsApproval(r.RuleId)))
            {
                var pr = Cad.Preview(db, f);
                if (pr.What == null) continue;
                Assert.NotEmpty(pr.Ids);
                Assert.NotNull(pr.Box);
                var drawn = In(db, tr => pr.Ids.Select(id => ((Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(id, OpenMode.ForRead)).Layer).Distinct().ToArray());
                // Every preview entity sits on the preview layer and is erased before Apply. The
                // later look at that layer confirms nothing was left behind.
                Assert.Equal(new[] { Files.PreviewLayer }, drawn);
                Cad.ErasePreview(db, pr.Ids);
                // Unlike the first loop, this one adds a null result too.
                done.Add(Cad.Apply(db, f, out _));
            }
            // Areas are refreshed before the recheck.
            In(db, tr => Cad.UpdateAreas(tr, db));
            Assert.Empty(In(db, tr => All<Autodesk.AutoCAD.DatabaseServices.Entity>(tr, db, Files.PreviewLayer)));
            var after = Check(db);
            // none of the fixed findings is reported again; only the text of four lines has no fix
            Assert.Equal(new[] { "CNV-10" }, after.Where(a => rows.Any(r => r.RuleId == a.RuleId && r.Handle == a.Handle && r.Message == a.Message)).Select(x => x.RuleId).Distinct());
            // All rows but one must produce a description.
            Assert.Equal(rows.Count - 1, done.Count);
            // No EN-01 warning remains; EN-01 errors are not served at all.
            Assert.DoesNotContain(after, x => x.RuleId is "EN-01" && x.Severity == Severity.Warning);
        }

        [Fact]
        public void Each_fix_changes_what_its_rule_names()
        {
            var db = Faulty();
            var f = Check(db).Where(Cad.CanFix).ToList();
            // Picks the first finding of the rule whose hex handle resolves to an object of the
            // given DXF class; a null type accepts any class.
            Finding One(string rule, string type = null) => f.First(x => x.RuleId == rule && (type == null || In(db, tr =>
                db.TryGetObjectId(new Handle(Convert.ToInt64(x.Handle, 16)), out var id) && id.ObjectClass.DxfName == type)));
            Assert.Equal("CIRCLE הומר לפוליליין", Cad.Apply(db, One("GEN-07", "CIRCLE"), out _));
            Assert.Equal("ARC הומר לפוליליין", Cad.Apply(db, One("GEN-07", "ARC"), out _));
            Assert.NotNull(Cad.Apply(db, One("GEN-07", "ELLIPSE"), out _));
            In(db, tr =>
            {
                // The radius-2 circle becomes a closed polyline of two arc vertices, with area
                // π·2² = 4π.
                var circle = All<Polyline>(tr, db, "pbitul").Single(p => p.NumberOfVertices == 2 && p.Closed);
                Assert.Equal(Math.PI * 4, circle.Area, 9);
                var arc = All<Polyline>(tr, db, "likb").Single(p => p.GetBulgeAt(0) != 0);
                // For the radius-3 quarter arc, the bulge is tan of a quarter of the 90° sweep:
                // tan(π/8).
                Assert.Equal(Math.Tan(Math.PI / 8), arc.GetBulgeAt(0), 9);
                var ellipse = All<Polyline>(tr, db, "pbitul").Single(p => p.NumberOfVertices > 10);
                Assert.True(ellipse.Closed);
                // The ellipse has semi-axes 4 and 4 × 0.5 = 2, so its area is π·4·2. The match is
                // to one decimal because the result is sampled into straight segments.
                Assert.Equal(Math.PI * 4 * 2, ellipse.Area, 1);
                Assert.Empty(All<Circle>(tr, db));
            });
            Assert.Equal("POLYLINE תלת-ממדי הומר לפוליליין שטוח", Cad.Apply(db, One("GEN-09"), out _));
            Assert.Equal("פוליליין נסגר", Cad.Apply(db, One("INT-19"), out _));
            // the text block is chosen by the number of lines, each line in its tag
            Assert.Equal("MTEXT הומר לבלוק txt2", Cad.Apply(db, One("CNV-10", "MTEXT"), out _));
            In(db, tr =>
            {
                // The font group is cleaned away, leaving only the text in 555; the second line
                // goes to 666, and the MTEXT is erased.
                var b = All<BlockReference>(tr, db, "stxt").Single(x => x.Name == "txt2" && Cad.Attr(tr, x, "555") == "שם");
                Assert.Equal("שורה", Cad.Attr(tr, b, "666"));
                Assert.Empty(All<MText>(tr, db));
            });
            // Four lines have no text block, so nothing changes and null comes back.
            Assert.Null(Cad.Apply(db, One("CNV-10", "TEXT"), out _));
            // Replace strips "1601." from the literal, so the expected text names only SLASH.
            Assert.Equal("1601.SLASH תוקן".Replace("1601.", ""), Cad.Apply(db, One("PC-11"), out _));
            Assert.Equal("txt2.555 תוקן", Cad.Apply(db, One("TXT-03"), out _));
            Assert.Equal("rozeta.KBR תוקן", Cad.Apply(db, One("EN-01"), out _));
            Assert.Equal("txt3.777 תוקן", Cad.Apply(db, One("INT-18"), out _));
            In(db, tr =>
            {
                // Leaves out the txt2 made from the MTEXT, so txt2 here is the one placed in
                // Faulty. Blocks are keyed by name.
                var txt = All<BlockReference>(tr, db, "stxt").Where(b => Cad.Attr(tr, b, "666") != "שורה").ToDictionary(b => b.Name);
                Assert.Equal("םולש", Cad.Attr(tr, txt["txt2"], "555"));
                Assert.Equal("אבג", Cad.Attr(tr, txt["txt3"], "777"));
                var roz = All<BlockReference>(tr, db, "srozeta").Single();
                // Only KBR "0" becomes empty; KBL "00" and WIDTH "x" stay as they were.
                Assert.Equal(("", "00", "x"), (Cad.Attr(tr, roz, "KBR"), Cad.Attr(tr, roz, "KBL"), Cad.Attr(tr, roz, "WIDTH")));
                Assert.Equal("", Cad.Attr(tr, All<BlockReference>(tr, db, "1601").Single(), "SLASH"));
            });
            // nothing left to change: the same finding again gives nothing
            Assert.Null(Cad.Apply(db, One("PC-11"), out _));
            // That polyline is already closed, so the preview has nothing to draw.
            Assert.Null(Cad.Preview(db, One("INT-19")).What);
        }

        [Fact]
        public void A_locked_layer_is_left_as_it_is()
        {
            var db = Faulty();
            var f = Check(db).Where(Cad.CanFix).ToList();
            // Locks pbitul after the findings were taken, so the circle's finding is still in hand
            // while its entity can no longer change.
            In(db, tr => ((LayerTableRecord)tr.GetObject(Cad.Layer(tr, db, "pbitul", 7), OpenMode.ForWrite)).IsLocked = true);
            var circle = f.First(x => x.RuleId == "GEN-07" && x.Message.Contains("pbitul"));
            // Apply returns null with locked set; Preview reports Locked with no ids, and the
            // recheck still reports the circle.
            Assert.Null(Cad.Apply(db, circle, out bool locked));
            Assert.True(locked);
            var pr = Cad.Preview(db, circle);
            Assert.True(pr.Locked);
            Assert.Empty(pr.Ids);
            Assert.Contains(Check(db), x => x.Handle == circle.Handle && x.RuleId == "GEN-07");
            // a finding no fix serves
            Assert.False(Cad.CanFix(new Finding { RuleId = "INT-15", Handle = "2A" }));
            // EN-01 is served only as a warning, so an error is refused. A finding with no handle
            // is refused too.
            Assert.False(Cad.CanFix(new Finding { RuleId = "EN-01", Handle = "2A", Severity = Severity.Error }));
            Assert.False(Cad.CanFix(new Finding { RuleId = "GEN-11" }));
        }

        [Fact]
        public void Text_and_hebrew_rules()
        {
            // The font group is removed and \P becomes a space.
            Assert.Equal("AB CD", Fixes.CleanText("{\\fArial|b0;AB}\\PCD"));
            // Blank and whitespace-only lines are dropped, whether split by \P or by CR LF.
            Assert.Equal(new[] { "a", "b" }, Fixes.Lines("a\\P\\Pb\r\n "));
            // One Latin line gives etxt, one Hebrew line gives txt1, three lines give txt3, and
            // four give no block.
            Assert.Equal(("etxt", "txt1", "txt3", null), (Fixes.TextBlock(new[] { "Plan" }), Fixes.TextBlock(new[] { "שם" }), Fixes.TextBlock(new[] { "a", "b", "c" }), Fixes.TextBlock(new[] { "a", "b", "c", "d" })));
            // A stop inside a number stays. On stored Hebrew, the stops and space at the start are
            // removed. NoParens drops the surrounding parentheses.
            Assert.Equal(("1.5.", "םולש", "ab"), (Fixes.NoFinalStop("1.5."), Fixes.NoFinalStop(". .םולש"), Fixes.NoParens("(ab)")));
            // Only a value equal to zero becomes empty. Slash turns "2" into "/" and "00" into an
            // empty string.
            Assert.Equal(("", "0.5", "/", ""), (Fixes.ZeroToEmpty("0.0"), Fixes.ZeroToEmpty("0.5"), Fixes.Slash("2"), Fixes.Slash("00")));
            Assert.True(Fixes.NeedsApproval("GEN-07") && !Fixes.NeedsApproval("TXT-03") && !Fixes.NeedsApproval(null));
            // stored text runs backwards, numbers keep their order
            Assert.Equal("12.5 םולש", HebrewFix.ToStored("שלום 12.5"));
            Assert.True(HebrewFix.LooksLogical("שלום"));
            Assert.False(HebrewFix.LooksLogical("םולש"));
            Assert.Equal("abc", HebrewFix.DosToWindows("abc"));
            // Samples a unit half circle from t = 0 to π with tolerance 0.001.
            var arc = Fixes.Sample(t => new Pt(Math.Cos(t), Math.Sin(t)), 0, Math.PI, 0.001);
            // every chord stays within the tolerance of the arc
            Assert.All(arc.Zip(arc.Skip(1)), s => Assert.True(1 - Geo.Dist(new Pt(0, 0), new Pt((s.First.X + s.Second.X) / 2, (s.First.Y + s.Second.Y) / 2)) <= 0.001));
            // The samples start and end at the range ends: x = 1 at t = 0, and x = -1 at t = π,
            // rounded to nine places.
            Assert.Equal((1.0, -1.0), (arc[0].X, Math.Round(arc[^1].X, 9)));
            // With closed set, the repeated (0,0) and the closing copy of the first point drop
            // out, leaving (0,0), (1,0) and (1,1).
            Assert.Equal(3, Fixes.Flat(new[] { new Pt(0, 0), new Pt(0, 0), new Pt(1, 0), new Pt(1, 1), new Pt(0, 0) }, true).Count);
        }
    }
}
