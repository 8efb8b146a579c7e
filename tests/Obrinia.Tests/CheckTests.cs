/*
 * Tests of the check command joined end to end: read the plan info and submission from the live
 * drawing, run Validator, then draw marks for the findings. Check performs those steps in two
 * transactions and passes back the plan, the stray entities and the messages for attached files it
 * could not read. The tests cover rule hits on a planned drawing with a survey file, replacing and
 * clearing marks, how Submission carries drawing properties into the read model, how unreadable
 * attachments are reported, and how Cells and Frames pair polylines with the blocks inside them.
 */
using System.Collections.Generic;
using System.IO;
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
    /// <summary>MVTCHECK on the stand-in, as Flows.RunCheck joins it.</summary>
    public class CheckTests
    {
        /// <summary>
        /// Reading and validating happen in one transaction and marking in a second, so the
        /// findings are complete before any mark is written; results leave through out parameters
        /// because the lambda cannot assign them.
        /// </summary>
        static List<Finding> Check(Database db, out PlanInfo plan, out List<Core.Entity> stray, out List<string> unread)
        {
            Submission sub = null; PlanInfo p = null;
            var s = new List<Core.Entity>(); var u = new List<string>();
            // Submission fills s and u as it reads; they are handed out through stray and unread.
            In(db, tr => { p = Cad.ReadPlan(tr, db); sub = Cad.Submission(tr, db, p, true, s, u); });
            var findings = Validator.Run(sub);
            In(db, tr => Cad.Marks(tr, db, findings));
            plan = p; stray = s; unread = u;
            return findings;
        }

        [Fact]
        public void Check_reads_the_live_drawing_and_the_surveyor_file_and_marks_the_findings()
        {
            var db = Planned(Survey(CheckerTests.NewDir(), "survey_77.dwg"));
            In(db, tr =>
            {
                // two cells with one number, and one outside the blue line
                Cad.MakeCell(tr, db, Rect(tr, db, "0", X, Y, X + 50, Y + 100), "1", 10, 500);
                Cad.MakeCell(tr, db, Rect(tr, db, "0", X + 50, Y, X + 100, Y + 100), "1", 10, 500);
                Cad.MakeCell(tr, db, Rect(tr, db, "0", X + 100, Y, X + 120, Y + 100), "3", 10, 500);
            });
            var f = Check(db, out var plan, out _, out var unread);
            Assert.Empty(unread);
            // Errors are reduced to distinct rule and file pairs, then sorted, so the expected
            // list depends neither on finding order nor on how many findings one rule produces.
            Assert.Equal(new[] { "INT-11 survey_77.dwg", "INT-15 plan_101-1.dwg", "INT-16 plan_101-1.dwg", "INT-20 plan_101-1.dwg", "INT-25 survey_77.dwg" },
                f.Where(x => x.Severity == Severity.Error).Select(x => x.RuleId + " " + x.File).Distinct().OrderBy(x => x));
            // the part of the third cell outside the blue line is drawn on _MVT_CHECK
            var marks = In(db, tr => All<Polyline>(tr, db, Files.CheckLayer));
            // Each finding that has a shape yields exactly one polyline mark.
            Assert.Equal(f.Count(x => x.Shape != null), marks.Length);
            // The third cell is 20 × 100 = 2000 square units; the bounds of ±1 absorb floating
            // error.
            Assert.Contains(marks, m => m.Area > 1999 && m.Area < 2001);
            // Findings with only a point (X set, no Shape) are marked as circles, one each.
            Assert.Equal(f.Count(x => x.Shape == null && x.X != null), In(db, tr => All<Circle>(tr, db, Files.CheckLayer)).Length);

            // a second check replaces the marks; clearing removes them
            Check(db, out _, out _, out _);
            // After a second check the polyline count matches the first run's, so the old marks
            // were removed rather than added to.
            Assert.Equal(marks.Length, In(db, tr => All<Polyline>(tr, db, Files.CheckLayer)).Length);
            In(db, tr => Cad.ClearMarks(tr, db));
            Assert.Empty(In(db, tr => All<Autodesk.AutoCAD.DatabaseServices.Entity>(tr, db, Files.CheckLayer)));
        }

        [Fact]
        public void Submission_reads_the_drawing_as_dxf_would()
        {
            var db = NewDb();
            In(db, tr =>
            {
                // A closed three-vertex polyline; bulge 0.5 on vertex 1 and elevation 3 are set so
                // the test can see them carried into the read model.
                var pl = Poly(tr, db, "pcell", true, X, Y, X + 10, Y, X + 10, Y + 10);
                pl.SetBulgeAt(1, 0.5);
                pl.Elevation = 3;
                var frozen = (LayerTableRecord)tr.GetObject(Cad.Layer(tr, db, "pgvul1", 7), OpenMode.ForWrite);
                frozen.IsFrozen = true; frozen.IsOff = true;
                ((LayerTableRecord)tr.GetObject(Cad.Layer(tr, db, "hadpasa", 7), OpenMode.ForWrite)).IsLocked = true;
                // A circle on the layer "mystery" is expected to end up among the stray entities.
                Add(tr, db, new Circle(new Point3d(X, Y, 0), Vector3d.ZAxis, 2) { Layer = "mystery" });
                Add(tr, db, new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection { new Point3d(X, Y, 1), new Point3d(X + 1, Y, 2) }, false) { Layer = "likb" });
            });
            // Setup runs after the layers were frozen, turned off and locked; the asserts below
            // show those states survive it.
            Setup(db);
            In(db, tr => Cad.MakeCell(tr, db, Rect(tr, db, "0", X + 20, Y, X + 30, Y + 10), "7", 10, 1000));
            var stray = new List<Core.Entity>();
            var s = In(db, tr => Cad.Submission(tr, db, Cad.ReadPlan(tr, db), false, stray, new List<string>()));

            var plan = s[FileKind.Plan];
            Assert.Equal("plan_101-1.dwg", plan.FileName);
            // Both header values read back as 6 once Setup has run.
            Assert.Equal((6, 6), (plan.LuPrec, plan.InsUnits));
            Assert.Equal("hebtxt.shx", plan.StyleFonts["HEBTXT"]);
            var cell = plan.PolylinesOn("pcell").First();
            // Bulges are read per vertex, and only vertex 1 carries 0.5.
            Assert.Equal(new[] { 0, 0.5, 0 }, cell.Vertices.Select(v => v.Bulge));
            // MaxAbsZ reports the 2D polyline's elevation of 3.
            Assert.Equal(("LWPOLYLINE", 3.0, true), (cell.Type, cell.MaxAbsZ, cell.ClosedFlag));
            var no = plan.Inserts("cellno").Single();
            Assert.Equal(("INSERT", "7", "10", "HEBTXT"), (no.Type, no.Get("CELLNO"), no.Get("CODE"), no.Attribs[0].Style));
            Assert.Equal(new[] { "CELLNO", "CODE", "AREA" }, plan.Blocks["cellno"].AttTags);
            // The cellno insert's handle appears among some file's entities, so it keeps its
            // drawing handle.
            Assert.Contains(s.Files.Values.SelectMany(d => d.Entities), e => e.Handle == no.Handle);

            var gvul = s[FileKind.Gvul];
            // The layer states are read into the Gvul file's layer table.
            Assert.True(gvul.Layers["pgvul1"].Frozen && gvul.Layers["pgvul1"].Off && gvul.Layers["hadpasa"].Locked);
            // The 3D polyline on likb is the only entity sorted into FileKind.Entity.
            var p3 = (Core.Polyline)s[FileKind.Entity].Entities.Single();
            // MaxAbsZ of 2.0 is the larger of the vertex heights 1 and 2.
            Assert.Equal(("POLYLINE", true, 2.0, 2), (p3.Type, p3.Is3D, p3.MaxAbsZ, p3.Vertices.Count));
            // Only the circle on "mystery" is left unplaced.
            Assert.Equal("CIRCLE", stray.Single().Type);
            // the check finds the frozen layer and the 3D polyline as the DXF reader would
            var f = Validator.Run(s);
            Assert.Contains(f, x => x.RuleId == "CNV-13" && x.File == "gvul_101-1.dwg");
            Assert.Contains(f, x => x.RuleId == "GEN-09" && x.Handle == p3.Handle);
        }

        [Fact]
        public void An_attached_file_that_cannot_be_read_is_named()
        {
            var dir = CheckerTests.NewDir();
            var bad = Path.Combine(dir, "parcel_1.dwg");
            // Plain text is not a drawing, so the parcel file cannot be read; the survey path
            // names a file that does not exist.
            File.WriteAllText(bad, "not a drawing");
            var db = NewDb();
            In(db, tr => Cad.WritePlan(tr, db, new PlanInfo { ParcelFile = bad, SurveyFile = Path.Combine(dir, "gone.dwg") }));
            Check(db, out _, out _, out var unread);
            // Both attachments are reported, each message starting with the bare file name and a
            // colon, with the survey file first.
            Assert.Equal(2, unread.Count);
            Assert.StartsWith("gone.dwg: ", unread[0]);
            Assert.StartsWith("parcel_1.dwg: ", unread[1]);
        }

        [Fact]
        public void Cells_and_frames_pair_with_the_block_inside()
        {
            var db = NewDb();
            Setup(db);
            In(db, tr =>
            {
                Cad.MakeCell(tr, db, Rect(tr, db, "0", X, Y, X + 10, Y + 10), "5", 200, 500);
                Rect(tr, db, "pcell", X + 20, Y, X + 30, Y + 10);
                // The first polyline becomes a cell with a block, while the second is only put on
                // pcell and has no block inside.
                var cells = Cad.Cells(tr, db);
                Assert.Equal(2, cells.Count);
                // Area 100 is that of the 10 × 10 rectangle.
                Assert.Equal(("5", 200, 100.0), (cells[0].No, cells[0].Code, cells[0].Area));
                Assert.True(cells[1].Block.IsNull);
                // A polyline without a block gets a null block id and an empty number.
                Assert.Equal("", cells[1].No);
                // a cellno block outside every cell is a cell of its own
                var b = (BlockReference)tr.GetObject(cells[0].Block, OpenMode.ForWrite);
                // Moving the block outside every polyline leaves the first cell without a block
                // and adds a block-only cell with a null polyline, making three.
                b.Position = new Point3d(X + 50, Y + 50, 0);
                cells = Cad.Cells(tr, db);
                Assert.Equal(3, cells.Count);
                Assert.True(cells[2].Poly.IsNull);
                Assert.Equal("5", cells[2].No);

                // A frame made by AddFrame carries an attribute block; the plain rectangle on
                // hadpasa does not, so its pair's second item is null.
                Cad.AddFrame(tr, db, new FrameRect(X, Y, X + 100, Y + 100), 500, 0);
                Rect(tr, db, "hadpasa", X + 200, Y, X + 300, Y + 100);
                var frames = Cad.Frames(tr, db, "hadpasa", "hadpasa");
                Assert.Equal(2, frames.Count);
                Assert.Equal("500", Cad.Attr(tr, frames[0].Item2, "SCALE"));
                Assert.Null(frames[1].Item2);
            });
        }
    }
}
