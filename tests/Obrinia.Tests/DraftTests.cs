/*
 * Tests of the drafting commands run through Cad on an in-memory AutoCAD database: plan setup,
 * picking the blue line, making and numbering cells, laying frames, and parcels and gushes. Two
 * helpers follow the command flows: PickBlue moves a picked polyline to pgvul1, closes,
 * de-duplicates and measures it and stores a suggested scale, and MakeCells numbers each polygon
 * from the typed number or Cells.Next and collects failures. The last tests check Core's pure
 * rules (cell numbering, label points, frame layout, scale suggestion and frame sizes) with no
 * drawing. A drawing built with the commands alone must give no findings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obrinia.Core;
using Obrinia.Plugin;
using Xunit;
using static Obrinia.Tests.Acad;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obrinia.Tests
{
    /// <summary>MVTPLAN, MVTGVUL, MVTCELL, MVTFRAME and MVTPARCEL through Cad on the stand-in, as Flows joins them.</summary>
    public class DraftTests
    {
        [Fact]
        public void Plan_sets_the_drawing_up()
        {
            var db = NewDb();
            var plan = new PlanInfo { Number = "101-1", Scale = 1250 };
            // An empty support folder yields a message naming the missing font and leaves the plan
            // not set up.
            var none = Cad.Setup(db, CheckerTests.NewDir(), plan);
            Assert.Equal("חסרים: hebtxt.shx", none);
            Assert.False(In(db, tr => Cad.ReadPlan(tr, db)).SetUp);
            // Only one layer remains, so the failed setup added none of the catalogue's layers.
            Assert.Single(In(db, tr => ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>().ToList()));

            var what = Cad.Setup(db, Path.Combine(AppContext.BaseDirectory, "support"), plan);
            Assert.DoesNotContain("חסרים", what);
            In(db, tr =>
            {
                var p = Cad.ReadPlan(tr, db);
                Assert.Equal((true, "101-1", 1250), (p.SetUp, p.Number, p.Scale));
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Every layer of every file kind in Files.Order must exist after setup.
                Assert.All(Files.Order.SelectMany(k => Core.Catalog.LayersOf(k)), l => Assert.True(lt.Has(l.Name), l.Name));
                var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                Assert.Equal("hebtxt.shx", ((TextStyleTableRecord)tr.GetObject(st["HEBTXT"], OpenMode.ForRead)).FileName);
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var cellno = (BlockTableRecord)tr.GetObject(bt["cellno"], OpenMode.ForRead);
                Assert.Equal(new[] { "CELLNO", "CODE", "AREA" }, cellno.Cast<ObjectId>().Select(id => ((AttributeDefinition)tr.GetObject(id, OpenMode.ForRead)).Tag));
                Assert.True(bt.Has("1601") && bt.Has("hadpasa") && bt.Has("M1210"));
            });
            Assert.Equal((6, UnitsValue.Meters), (db.Luprec, db.Insunits));
            // a second setup adds nothing
            Assert.StartsWith("נוספו 0 שכבות, 0 בלוקים", Cad.Setup(db, Path.Combine(AppContext.BaseDirectory, "support"), plan));
        }

        /// <summary>MVTGVUL's pick branch: to pgvul1, closed, de-duplicated, measured, scale suggested.</summary>
        static double PickBlue(Database db, Polyline it) => In(db, tr =>
        {
            // The polyline came from an earlier, committed transaction, so it is reopened for
            // write in this one.
            it = (Polyline)tr.GetObject(it.ObjectId, OpenMode.ForWrite);
            Cad.ToLayer(tr, db, it, "pgvul1");
            // Close uses a tolerance of .01; when the ends are farther apart it returns false and
            // the helper returns -1 before de-duplicating or measuring.
            if (!Cad.Close(it, .01)) return -1;
            Cad.Dedupe(it);
            double total = Cad.Area(it);
            // The scale is suggested from the area; 90000 gives 1250, as asserted below.
            var p = Cad.ReadPlan(tr, db); p.Scale = ScaleTable.Suggest(total); Cad.WritePlan(tr, db, p);
            return total;
        });

        [Fact]
        public void Gvul_picks_the_blue_line()
        {
            var db = NewDb();
            // The path repeats vertex (X+300, Y) and ends 0.005 from its start, within tolerance;
            // closing and de-duplicating leave four vertices and area 300 × 300 = 90000.
            var line = In(db, tr => Poly(tr, db, "0", false, X, Y, X + 300, Y, X + 300, Y, X + 300, Y + 300, X, Y + 300, X + 0.005, Y));
            Assert.Equal(90000, PickBlue(db, line), 6);
            In(db, tr =>
            {
                var pl = All<Polyline>(tr, db, "pgvul1").Single();
                Assert.True(pl.Closed);
                Assert.Equal(4, pl.NumberOfVertices);
                Assert.Equal(1250, Cad.ReadPlan(tr, db).Scale);
                // Blue returns the rings on pgvul1 and counts the open ones through its out
                // parameter.
                Assert.Single(Cad.Blue(tr, db, out int open));
                Assert.Equal(0, open);
            });
            // a line whose ends are more than 1 cm apart stays open on pgvul1
            var gap = In(db, tr => Poly(tr, db, "0", false, X, Y, X + 10, Y, X + 10, Y + 10, X + 0.02, Y));
            Assert.Equal(-1, PickBlue(db, gap));
            In(db, tr => { Cad.Blue(tr, db, out int open); Assert.Equal(1, open); });
        }

        /// <summary>MVTCELL's poly branch: numbers from the typed one, then Cells.Next; a failure is listed.</summary>
        static List<string> MakeCells(Database db, List<string> fail, int code, string typed, params Polyline[] polys) => In(db, tr =>
        {
            // Only cells that have a polyline count as taken numbers; block-only cells are left
            // out.
            var existing = Cad.Cells(tr, db).Where(k => !k.Poly.IsNull).Select(k => k.No).ToList();
            var made = new List<string>();
            foreach (var p in polys)
            {
                var pl = (Polyline)tr.GetObject(p.ObjectId, OpenMode.ForWrite);
                // The typed number is used only for the first polygon and only when one was typed;
                // every other polygon asks Cells.Next, in the hole range when the code is 999.
                string no = made.Count == 0 && typed.Length > 0 ? typed : Core.Cells.Next(existing, code == 999);
                // The number is reserved before MakeCell so the next call to Next skips it.
                existing.Add(no);
                try { Cad.MakeCell(tr, db, pl, no, code, 500); made.Add(no); }
                catch (InvalidOperationException e) { fail.Add(e.Message); existing.RemoveAt(existing.Count - 1); }
            }
            return made;
        });

        [Fact]
        public void Cells_are_made_numbered_and_coloured()
        {
            var db = NewDb();
            Setup(db);
            // The second polyline is open with ends 3 apart, so making it a cell fails; the three
            // rectangles succeed.
            var polys = In(db, tr => new[]
            {
                Rect(tr, db, "0", X + 50, Y, X + 100, Y + 50),
                Poly(tr, db, "0", false, X, Y, X + 10, Y, X + 10, Y + 10, X, Y + 3),
                Rect(tr, db, "0", X, Y, X + 50, Y + 50),
                Rect(tr, db, "0", X, Y + 50, X + 100, Y + 100),
            });
            var fail = new List<string>();
            // The typed "4" goes to the first rectangle; the open polyline fails and frees "5", so
            // the next two rectangles get 5 and 6.
            Assert.Equal(new[] { "4", "5", "6" }, MakeCells(db, fail, 10, "4", polys));
            Assert.Single(fail);
            In(db, tr =>
            {
                var cells = Cad.Cells(tr, db);
                Assert.Equal(3, cells.Count);
                // Each cell's label point lies inside its ring, where PointInRing returns 1.
                Assert.All(cells, c => Assert.Equal(1, Geo.PointInRing(c.At, c.Ring, 1e-9)));
                var b = (BlockReference)tr.GetObject(cells[0].Block, OpenMode.ForRead);
                // The first cell is 50 × 50, so AREA is 2500.
                Assert.Equal(("scellno", "10", "2500"), (b.Layer, Cad.Attr(tr, b, "CODE"), Cad.Attr(tr, b, "AREA")));
                Assert.Equal("pcell", ((Polyline)tr.GetObject(cells[0].Poly, OpenMode.ForRead)).Layer);
            });
            // reading order: the top cell first, then the lower row right to left
            Assert.Equal(3, In(db, tr => Cad.Renumber(tr, db)));
            // The top cell becomes 1; on the lower row the right cell takes 2 and the left 3, so
            // the cells first numbered 4, 5, 6 now read 2, 3, 1.
            Assert.Equal(new[] { "2", "3", "1" }, In(db, tr => Cad.Cells(tr, db).Select(c => c.No).ToArray()));
            // A second renumber changes nothing.
            Assert.Equal(0, In(db, tr => Cad.Renumber(tr, db)));

            // "inside": a click in a closed area traces its boundary
            var ed = Application.DocumentManager.Add("").Editor;
            // TraceBoundary needs an editor, so this part works on the database of the document
            // whose editor is used.
            db = ed.Document.Database;
            Setup(db);
            In(db, tr => { Rect(tr, db, "lines", X, Y, X + 40, Y + 40); Rect(tr, db, "lines", X + 10, Y + 10, X + 20, Y + 20); });
            // The click at (X+15, Y+15) is inside the inner 10 × 10 square, so the traced region
            // is that square, of area 100.
            var region = (Polyline)ed.TraceBoundary(new Point3d(X + 15, Y + 15, 0), false)[0];
            In(db, tr => { Cad.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(region); tr.AddNewlyCreatedDBObject(region, true); Cad.MakeCell(tr, db, region, "1", 200, 500); });
            Assert.Equal(100, In(db, tr => Cad.Cells(tr, db).Single().Area), 6);

            // colours: each coded cell filled on the preview layer, then hidden again
            Assert.Equal(1, In(db, tr => Cad.Colors(tr, db, true)));
            var fills = In(db, tr => All<Hatch>(tr, db, Files.PreviewLayer));
            // Code 200's symbol gives one hatch per solid layer and one per angle on the others.
            Assert.Equal(Core.Catalog.Symbol(200).Layers.Sum(l => l.Solid ? 1 : l.Angles.Length), fills.Length);
            // Calling again with true leaves the same number of hatches, so fills are replaced
            // rather than added.
            Assert.Equal(1, In(db, tr => Cad.Colors(tr, db, true)));
            Assert.Equal(fills.Length, In(db, tr => All<Hatch>(tr, db, Files.PreviewLayer)).Length);
            // false removes every fill and returns 0.
            Assert.Equal(0, In(db, tr => Cad.Colors(tr, db, false)));
            Assert.Empty(In(db, tr => All<Hatch>(tr, db, Files.PreviewLayer)));
        }

        [Fact]
        public void Frames_are_laid_over_the_blue_line_and_numbered()
        {
            var db = NewDb();
            Setup(db);
            In(db, tr => Rect(tr, db, "pgvul1", X, Y, X + 500, Y + 300));
            var size = FrameLayout.Size(500, (int)SizeCode.A2);    // 180 × 200
            // The 500 × 300 ring is covered by six frames of that size.
            var layout = In(db, tr => FrameLayout.Layout(Cad.Blue(tr, db, out _), size.W, size.H));
            Assert.Equal(6, layout.Count);
            int pages = In(db, tr =>
            {
                foreach (var f in layout) Cad.AddFrame(tr, db, f, 500, (int)SizeCode.A2);
                return Cad.NumberPages(tr, db, "hadpasa", "hadpasa");
            });
            Assert.Equal(6, pages);
            In(db, tr =>
            {
                var frames = Cad.Frames(tr, db, "hadpasa", "hadpasa");
                Assert.All(frames, f => Assert.NotNull(f.Item2));
                var first = frames.Single(f => Cad.Attr(tr, f.Item2, "PAGE") == "1");
                var box = first.Item1.GeometricExtents;
                // The frame numbered 1 has its upper-right corner at the first layout rectangle's
                // X1 and Y1, so page 1 is the first frame laid out.
                Assert.Equal((layout[0].X1, layout[0].Y1), (box.MaxPoint.X, box.MaxPoint.Y));
                // Every frame block carries the page total, "2" as the size code of A2, and the
                // scale.
                Assert.All(frames, f => Assert.Equal(("6", "2", "500"), (Cad.Attr(tr, f.Item2, "PAGES"), Cad.Attr(tr, f.Item2, "SIZE"), Cad.Attr(tr, f.Item2, "SCALE"))));
            });
            // replace: the old frames go before the new ones are laid
            In(db, tr => { Cad.DeleteFrames(tr, db); Cad.AddFrame(tr, db, new FrameRect(X, Y, X + 380, Y + 410), 500, 0); });
            Assert.Equal(1, In(db, tr => Cad.NumberPages(tr, db, "hadpasa", "hadpasa")));
            Assert.Single(In(db, tr => All<BlockReference>(tr, db, "hadpasa")));
        }

        [Fact]
        public void Parcels_gushes_and_entities()
        {
            var db = NewDb();
            Setup(db);
            In(db, tr =>
            {
                // The gush block on 1601 holds number 6543, suffix 2 and status 20; the true flag
                // shows as ANALYTIC "1", and LEGAL_AREA stays empty.
                Cad.MakeGush(tr, db, Rect(tr, db, "0", X, Y, X + 100, Y + 100), "6543", "2", 20, true, 500);
                Cad.MakeParcel(tr, db, Rect(tr, db, "0", X, Y, X + 50, Y + 100), "12", "6543", "2", "5000", 500);
                var gush = All<BlockReference>(tr, db, "1601").Single();
                Assert.Equal(("6543", "2", "/", "20", "1", ""), (Cad.Attr(tr, gush, "LOT_NUM"), Cad.Attr(tr, gush, "GUSH_SUFFI"), Cad.Attr(tr, gush, "SLASH"),
                    Cad.Attr(tr, gush, "STATUS"), Cad.Attr(tr, gush, "ANALYTIC"), Cad.Attr(tr, gush, "LEGAL_AREA")));
                var parcel = All<BlockReference>(tr, db, "1603").Single();
                Assert.Equal(("1603", "12", "6543", "5000"), (parcel.Name, Cad.Attr(tr, parcel, "PARCEL_NUM"), Cad.Attr(tr, parcel, "LOT_NUM"), Cad.Attr(tr, parcel, "LEGAL_AREA")));
                // The parcel outline ends up on layer 1602 and its block 1603 on layer 1603.
                Assert.Single(All<Polyline>(tr, db, "1602"));
                // At scale 500 the parcel block is inserted with scale factor 0.5.
                Assert.Equal(0.5, parcel.ScaleFactors.X);

                // a building line 1 mm inside, toward the picked point; the original stays
                var line = Poly(tr, db, "likb", false, X, Y, X + 100, Y, X + 100, Y + 100);
                // The new line is offset by 0.001 toward (X+50, Y+50), the inside of the corner.
                Cad.Inset(tr, db, line, new Pt(X + 50, Y + 50), "likb", 0.001);
                var lines = All<Polyline>(tr, db, "likb");
                Assert.Equal(2, lines.Length);
                // The inset copy is the second polyline on likb; the original stays in place.
                var inset = lines[1];
                // The corner vertex moves from (X+100, Y) to (X+99.999, Y+0.001); rounding to six
                // places removes floating noise.
                Assert.Equal((X + 99.999, Y + 0.001), (Math.Round(inset.GetPoint2dAt(1).X, 6), Math.Round(inset.GetPoint2dAt(1).Y, 6)));
            });
        }

        [Fact]
        public void A_drawing_made_with_the_commands_passes_the_check()
        {
            var db = NewDb();
            Setup(db);
            // The blue line is drawn open with its last vertex equal to its first; PickBlue closes
            // it and drops the duplicate.
            var blue = In(db, tr => Poly(tr, db, "0", false, X, Y, X + 100, Y, X + 100, Y + 100, X, Y + 100, X, Y));
            PickBlue(db, blue);
            var polys = In(db, tr => new[] { Rect(tr, db, "0", X, Y, X + 60, Y + 100), Rect(tr, db, "0", X + 60, Y, X + 100, Y + 100) });
            // With no typed number both cells are numbered by Cells.Next.
            MakeCells(db, new List<string>(), 10, "", polys);
            In(db, tr =>
            {
                var size = FrameLayout.Size(500, 0);
                foreach (var f in FrameLayout.Layout(Cad.Blue(tr, db, out _), size.W, size.H)) Cad.AddFrame(tr, db, f, 500, 0);
                Cad.NumberPages(tr, db, "hadpasa", "hadpasa");
                // Frames, page numbers, renumbering and colours all run in one transaction, the
                // full sequence the check must accept.
                Cad.Renumber(tr, db);
                Cad.Colors(tr, db, true);
            });
            var s = In(db, tr => Cad.Submission(tr, db, Cad.ReadPlan(tr, db), true, new List<Core.Entity>(), new List<string>()));
            var f = Validator.Run(s);
            // Findings are compared as strings so that a failure lists them.
            Assert.Empty(f.Select(x => x.ToString()));
        }

        [Fact]
        public void Numbering_rules()
        {
            // Next gives one more than the highest number: 5 → 6.
            Assert.Equal("6", Core.Cells.Next(new[] { "1", "2", "5" }));
            // Leading digits count, so "12A" reads as 12 and gives 13; "x" has no digits and does
            // not change the result.
            Assert.Equal("13", Core.Cells.Next(new[] { "12A", "x" }));
            // After 989 comes 1000, so ordinary numbering skips 990 to 999.
            Assert.Equal("1000", Core.Cells.Next(new[] { "989" }));
            // With hole set, only the hole range counts: 990 gives 991 and "1" is ignored.
            Assert.Equal("991", Core.Cells.Next(new[] { "990", "1" }, hole: true));
            // rows from the top, right to left; 999 takes the hole range; lettered cells share a number
            var nums = Core.Cells.Renumber(new List<(Pt, int, string)>
            {
                (new Pt(0, 0), 10, "9"), (new Pt(10, 0), 10, "8"), (new Pt(0, 10), 10, "7A"), (new Pt(10, 10), 10, "7B"), (new Pt(5, 5), 999, "1"),
            });
            // The top row (y = 10) comes first and its lettered cells share 1, as 1A and 1B; the
            // bottom row runs right to left, so (10, 0) gets 2 and (0, 0) gets 3, while code 999
            // takes 990.
            Assert.Equal(new[] { "3", "2", "1A", "1B", "990" }, nums);
            // the centroid of an L-shaped ring falls outside it; the label point does not
            var l = new List<Pt> { new(0, 0), new(10, 0), new(10, 1), new(1, 1), new(1, 10), new(0, 10) };
            // The L's centroid lies outside the ring, in its notch, so PointInRing is not 1 there.
            Assert.NotEqual(1, Geo.PointInRing(Geo.Centroid(l), l, 1e-9));
            Assert.Equal(1, Geo.PointInRing(Core.Cells.LabelPoint(l), l, 1e-9));
        }

        [Fact]
        public void Frame_layout_and_scale_rules()
        {
            var ring = new List<Pt> { new(0, 0), new(1200, 0), new(1200, 10), new(0, 10) };
            // A 1200 × 10 strip needs three 500 × 500 frames covering -150 to 1350, laid from the
            // right (X1 1350, 850, 350); Y0 is the strip's middle height 5 minus half of 500,
            // giving -245.
            var frames = FrameLayout.Layout(new[] { ring }, 500, 500);
            Assert.Equal(3, frames.Count);
            Assert.Equal(new[] { 1350.0, 850, 350 }, frames.Select(f => f.X1));
            Assert.Equal(-245, frames[0].Y0);
            // frames that only touch the ring are left out
            var l = new List<Pt> { new(0, 0), new(1000, 0), new(1000, 100), new(100, 100), new(100, 1000), new(0, 1000) };
            // Of the frames placed over the L, the ones that only touch it are dropped, leaving
            // three.
            Assert.Equal(3, FrameLayout.Layout(new[] { l }, 500, 500).Count);
            // A zero frame width yields no frames.
            Assert.Empty(FrameLayout.Layout(new[] { ring }, 0, 500));
            // Scales step up with area: up to 20000 gives 500, 20001 gives 1250, 150001 gives
            // 2500, and so on to 10000.
            Assert.Equal(new[] { 500, 500, 1250, 2500, 5000, 10000 }, new[] { 1000, 20000, 20001, 150001, 500001, 10000001 }.Select(a => ScaleTable.Suggest(a)));
            Assert.Contains("1:1,250", ScaleTable.Why(45000));
            // A3A at scale 1250 measures 2850 × 1025.
            Assert.Equal((2850, 1025), (FrameLayout.Size(1250, (int)SizeCode.A3A).W, FrameLayout.Size(1250, (int)SizeCode.A3A).H));
            // Scale 750 has no size entry, so Size returns null.
            Assert.Null(FrameLayout.Size(750, 0));
        }
    }
}
