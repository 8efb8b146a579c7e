/*
 * Exercises Cad.Export on in-memory AutoCAD databases. One test builds a drawing with a cell, a
 * line and stray entities, then checks the written files, the copied surveyor file, the zip, and
 * what reads back. The other test covers the branch with no zip and a nearly empty drawing.
 * Written DWG files are reopened in side databases to list their layers. The zip goes through
 * Package.Load, so the checker's own rules judge the export.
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

namespace Obrinia.Tests
{
    /// <summary>MVTEXPORT on the stand-in, as Flows.Export joins it.</summary>
    public class ExportTests
    {
        /// <summary>
        /// Adds a cell drawn on layer 0 through MakeCell, a line on likb, and two squares on layers
        /// that no output file should carry: stray and the check layer.
        /// </summary>
        static Database Drawing(string surveyFile)
        {
            var db = Planned(surveyFile);
            In(db, tr =>
            {
                Cad.MakeCell(tr, db, Rect(tr, db, "0", X, Y, X + 100, Y + 100), "1", 10, 500);
                Cad.Colors(tr, db, true);
                Poly(tr, db, "likb", false, X, Y, X + 10, Y);
                Rect(tr, db, "stray", X, Y, X + 1, Y + 1);
                Rect(tr, db, Files.CheckLayer, X, Y, X + 1, Y + 1);
            });
            return db;
        }

        /// <summary>
        /// Opens the written DWG in a database with no document. It returns each layer that holds
        /// an entity, once and sorted, so entity order does not matter.
        /// </summary>
        static string[] Layers(string dwg)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(dwg, FileOpenMode.OpenForReadAndAllShare, true, "");
            return In(db, tr => All<Autodesk.AutoCAD.DatabaseServices.Entity>(tr, db).Select(e => e.Layer).Distinct().OrderBy(l => l).ToArray());
        }

        [Fact]
        public void Export_writes_the_files_the_surveyor_file_and_the_zip()
        {
            var dir = CheckerTests.NewDir();
            var survey = Survey(dir, "survey_77.dwg");
            var db = Drawing(survey);
            var folder = Path.Combine(dir, "out", "new");
            // The plan number 101/1 shows up with an underscore in every file name and in the zip
            // name.
            var r = Cad.Export(db, In(db, tr => Cad.ReadPlan(tr, db)), folder, "101/1", true);

            // No parcel file is written, since the drawing has no parcel entities. The surveyor
            // file keeps its own name here.
            Assert.Equal(new[] { "gvul_101_1.dwg", "plan_101_1.dwg", "entity_101_1.dwg", "survey_77.dwg" }, r.Files.Select(Path.GetFileName));
            // The first six bytes of a DWG hold its version code, so every written file must start
            // with AC1018.
            Assert.All(r.Files, f => Assert.Equal("AC1018", Package.DwgVersion(File.ReadAllBytes(f).Take(6).ToArray())));
            Assert.Equal(File.ReadAllBytes(survey), File.ReadAllBytes(Path.Combine(folder, "survey_77.dwg")));
            // The cell drawn on layer 0 ends up on pcell with its number on scellno. The stray and
            // check-layer squares appear in no file.
            Assert.Equal(new[] { "hadpasa", "pgvul1" }, Layers(r.Files[0]));
            Assert.Equal(new[] { "pcell", "scellno" }, Layers(r.Files[1]));
            Assert.Equal(new[] { "likb" }, Layers(r.Files[2]));
            // There is exactly one note; it names the surveyor file and carries a count of 1.
            Assert.Contains("survey_77.dwg", Assert.Single(r.Notes));
            Assert.Contains("1 ישויות", r.Notes[0]);

            Assert.Equal(Path.Combine(folder, "101_1.zip"), r.Zip);
            var findings = new List<Finding>();
            Package.Load(r.Zip, findings);
            // Loading the zip must raise none of these naming, version or archive rules, and
            // exactly four XF-02 findings.
            Assert.DoesNotContain(findings, f => f.RuleId is "CNV-01" or "CNV-02" or "CNV-05" || f.RuleId.StartsWith("ZIP"));
            Assert.Equal(4, findings.Count(f => f.RuleId == "XF-02"));

            // what the export wrote reads back with the blocks and styles its entities use
            var back = new Database(false, true);
            back.ReadDwgFile(r.Files[1], FileOpenMode.OpenForReadAndAllShare, true, "");
            // Reads the written plan back through the same Submission path the checker uses.
            var s = In(back, tr => Cad.Submission(tr, back, Cad.ReadPlan(tr, back), false, new List<Core.Entity>(), new List<string>()));
            Assert.Single(s[FileKind.Plan].Inserts("cellno"));
            Assert.Equal("hebtxt.shx", s[FileKind.Plan].StyleFonts["HEBTXT"]);
            // Only the block the cell uses is carried into the plan file, along with the text
            // style it needs.
            Assert.Equal(new[] { "cellno" }, s[FileKind.Plan].Blocks.Keys);
        }

        [Fact]
        public void Export_branches()
        {
            var dir = CheckerTests.NewDir();
            var survey = Survey(dir, "my survey.dwg");
            var db = NewDb();
            Setup(db);
            In(db, tr =>
            {
                // Points the plan at the surveyor file and writes it back so Export can find it.
                // The only entity added is the pgvul1 square.
                var p = Cad.ReadPlan(tr, db); p.SurveyFile = survey; Cad.WritePlan(tr, db, p);
                Rect(tr, db, "pgvul1", X, Y, X + 100, Y + 100);
            });
            var r = Cad.Export(db, In(db, tr => Cad.ReadPlan(tr, db)), dir, "p1", false);
            // no zip; the surveyor file under the generated name; plan always, entity and parcel left out when empty
            Assert.Null(r.Zip);
            Assert.Equal(new[] { "gvul_p1.dwg", "plan_p1.dwg", "survey_p1.dwg" }, r.Files.Select(Path.GetFileName));
            // The copy keeps the surveyor file's bytes but takes the name survey_p1.dwg, not "my
            // survey.dwg".
            Assert.Equal(File.ReadAllBytes(survey), File.ReadAllBytes(r.Files[2]));
            // The plan file is written even though it holds no entities.
            Assert.Empty(Layers(r.Files[1]));
            Assert.False(File.Exists(Path.Combine(dir, "p1.zip")));
        }
    }
}
