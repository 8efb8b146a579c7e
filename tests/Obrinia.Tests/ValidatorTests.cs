/*
 * Runs Validator.Run over submissions built from DXF text and compares the set of rule IDs it
 * reports, per test, with an exact expected list. Each drawing is parsed as UTF-8 and named after
 * its kind, so findings can be filtered by file. A fixed Today keeps date rules stable. Some tests
 * also check counts, severities, messages or the shapes attached to findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obrinia.Core;
using Xunit;
using static Obrinia.Tests.Dxf;

namespace Obrinia.Tests
{
    public class ValidatorTests
    {
        /// <summary>
        /// FileName becomes the kind in lowercase plus "_1.dxf", e.g. plan_1.dxf; the file filter
        /// in Ids relies on this.
        /// </summary>
        internal static Drawing Read(Dxf d, FileKind k)
        {
            var r = DxfReader.Parse(Encoding.UTF8.GetBytes(d.ToString()), k);
            r.FileName = k.ToString().ToLowerInvariant() + "_1.dxf";
            return r;
        }

        internal static List<Finding> Run(params (FileKind k, Dxf d)[] files)
        {
            var s = new Submission();
            foreach (var (k, d) in files) s.Add(Read(d, k));
            // Today is fixed so date checks give the same findings on every run.
            return Validator.Run(s, new ValidationOptions { Today = new DateTime(2026, 12, 1) });
        }

        /// <summary>
        /// Gives each distinct ID once, sorted ordinally and joined with spaces. The file filter
        /// matches the start of the finding's file name, which is the lowercased kind.
        /// </summary>
        static string Ids(List<Finding> f, string file = null) =>
            string.Join(" ", f.Where(x => file == null || x.File.StartsWith(file)).Select(x => x.RuleId).Distinct().OrderBy(x => x, StringComparer.Ordinal));

        [Fact]
        public void General_rules()
        {
            // luprec 4 and insunits 1 replace the builder's usual header values, and every entity
            // that follows breaks at least one layer, shape or block rule.
            var f = Run((FileKind.Gvul, new Dxf(luprec: 4, insunits: 1).Layer("pgvul1", 1).Layer("hadpasa", 4).Layer("junk")
                .Block("ref", 4)
                .Rect("pgvul1", X, Y, X + 10, Y + 10)
                .Rect("0", X, Y, X + 1, Y + 1)
                .Rect("mystery", X, Y, X + 1, Y + 1)
                .Entity("LINE", "pgvul1", 10, X, 20, Y, 11, X + 1, 21, Y)
                .Entity("CIRCLE", "pgvul1", 10, X, 20, Y, 40, 1.0)
                .Entity("HATCH", "pgvul1", 10, 0, 20, 0, 10, X, 20, Y)
                .Rect("pgvul1", 5, 5, 10, 10)
                .Poly("pgvul1", false, X, Y, X + 5, Y)
                .Entity("LWPOLYLINE", "pgvul1", 62, 1, 90, 4, 70, 1, 10, X, 20, Y, 10, X + 1, 20, Y, 10, X + 1, 20, Y, 10, X, 20, Y + 1)
                .Insert("nosuch", "pgvul1", X, Y)));
            Assert.Equal("CNV-13 GEN-01 GEN-02 GEN-03 GEN-04 GEN-06 GEN-07 GEN-08 GEN-12 GEN-13 GEN-14 GV-01 INT-07 INT-09 INT-11 INT-12 INT-19", Ids(f));
            // CNV-13 fires twice here, though Ids shows it once.
            Assert.Equal(2, f.Count(x => x.RuleId == "CNV-13"));
            Assert.Contains(f, x => x.RuleId == "INT-11" && x.Message.Contains("hadpasa"));
            Assert.Contains(f, x => x.RuleId == "GEN-03" && x.Message.Contains("junk") && x.Severity == Severity.Warning);
        }

        [Fact]
        public void Gvul_rules()
        {
            var f = Run((FileKind.Gvul, new Dxf()
                .Rect("pgvul1", X, Y, X + 100, Y + 100)
                .Rect("pgvul1", X + 90, Y, X + 150, Y + 100)
                .Rect("hadpasa", X - 10, Y - 10, X + 100, Y + 110)
                .Poly("hadpasa", true, X + 200, Y, X + 300, Y, X + 300, Y + 50, X + 250, Y + 60, X + 200, Y + 50)
                .Insert("hadpasa", "hadpasa", X, Y + 1, "SIZE", "4", "SCALE", "750", "PAGE", "3", "PAGES", "1")
                .Insert("hadpasa", "hadpasa", X + 500, Y, "SIZE", "3", "SCALE", "250", "PAGE", "1", "PAGES", "2")
                .Rect("pgvul2", X, Y, X + 1, Y + 1)));
            Assert.Equal("GV-01 GV-02 GV-03 GV-05 GV-06 GV-07 GV-08 GV-09 GV-12 GV-13 INT-12 INT-13", Ids(f));
            // the part of the blue line no frame covers
            var gap = f.Single(x => x.RuleId == "INT-12");
            // The two pgvul1 squares cover X..X+150 by Y..Y+100. The hadpasa frame covers up to
            // X+100, leaving a 50 × 100 strip of area 5000. A shape without four corners gives 0
            // and fails the assert.
            Assert.Equal(5000, gap.Shape.Count == 4 ? Math.Round(Math.Abs(Area(gap.Shape))) : 0);
        }

        /// <summary>
        /// A shoelace sum whose sign follows the ring's direction, hence the Math.Abs at the call.
        /// </summary>
        static double Area(List<Pt> r) { double a = 0; for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) a += (r[j].X + r[i].X) * (r[j].Y - r[i].Y); return a / 2; }

        [Fact]
        public void Frame_size_and_scale_rules()
        {
            var f = Run((FileKind.Gvul, new Dxf()
                .Rect("pgvul1", X, Y, X + 1000, Y + 1000)
                .Rect("hadpasa", X, Y, X + 1000, Y + 1000)
                .Insert("hadpasa", "hadpasa", X + 1, Y + 1, "SIZE", "0", "SCALE", "500", "PAGE", "1", "PAGES", "1")));
            // 1000 m square is larger than A0 at 1:500 (380 × 410), and 1000 dunam wants 1:5000
            Assert.Equal("GV-12 INT-14", Ids(f));
        }

        [Fact]
        public void Plan_rules()
        {
            // Of the plan cells, two overlap by 10 × 100, one lies inside the first, and one
            // reaches past the gvul square. The inserts carry CODE values 10, 12345, 30 and an
            // empty one.
            var f = Run((FileKind.Gvul, new Dxf().Rect("pgvul1", X, Y, X + 100, Y + 100)),
                (FileKind.Plan, new Dxf()
                .Rect("pcell", X, Y, X + 50, Y + 100)
                .Rect("pcell", X + 40, Y, X + 90, Y + 100)
                .Rect("pcell", X + 10, Y + 10, X + 20, Y + 20)
                .Rect("pcell", X + 95, Y + 90, X + 110, Y + 110)
                .Insert("cellno", "scellno", X + 5, Y + 50, "CELLNO", "1", "CODE", "10", "AREA", "1")
                .Insert("cellno", "scellno", X + 85, Y + 50, "CELLNO", "1", "CODE", "12345", "AREA", "1")
                .Insert("cellno", "spcellno", X + 500, Y, "CELLNO", "12345", "CODE", "30", "AREA", "1")
                .Insert("cellno", "scellno", X + 100, Y + 100, "CELLNO", "", "CODE", "", "AREA", "1")));
            Assert.Equal("INT-15 INT-16 INT-20 INT-21 INT-24 INT-26 INT-27 PL-01 PL-02 PL-03 PL-06 TOP-01 TOP-02", Ids(f, "plan"));
            Assert.Equal(2, f.Count(x => x.RuleId == "PL-06"));   // unknown and legacy
            // TOP-01 must carry a shape.
            Assert.Contains(f, x => x.RuleId == "TOP-01" && x.Shape != null);
        }

        [Fact]
        public void Entity_rules()
        {
            // HEBTXT points at a TrueType file, and with no other file present XF-01 is reported.
            var f = Run((FileKind.Entity, new Dxf().Style("HEBTXT", "arial.ttf")
                .Insert("rozeta", "srozeta", X, Y, "ROADNO", "1", "KBR", "0", "KBL", "abc", "WIDTH", "3-5")
                .Insert("mitno", "smitno", X, Y, "MITNO", "")
                .Insert("PARAMS", "stxt", X, Y, "DIRECTION", "Q")
                .Insert("txt1", "stxt", X, Y, "333", ".םולש")
                .Insert("txt1", "stxt", X, Y, "333", "שלום")
                .Insert("txt1", "stxt", X, Y, "333", "(א)")
                .Entity("TEXT", "stxt", 10, X, 20, Y, 1, "x")
                .Entity("DIMENSION", "dim", 10, X, 20, Y)
                .Poly("likb", false, X, Y, X + 10, Y)));
            Assert.Equal("CNV-10 EN-01 EN-02 EN-04 GEN-10 GEN-15 TXT-01 TXT-03 TXT-04 TXT-06 XF-01", Ids(f));
            Assert.Contains(f, x => x.RuleId == "EN-01" && x.Severity == Severity.Warning);
            Assert.Contains(f, x => x.RuleId == "EN-01" && x.Severity == Severity.Error);
        }

        [Fact]
        public void Survey_rules()
        {
            var f = Run((FileKind.Survey, new Dxf()
                .Insert("M1210", "M1210", X, Y, "PLAN_NUM", "1", "ACCURACY", "7", "DATE", "1/1/2020", "SURVEYOR", "", "LICENSE", "1")
                .Rect("1601", X, Y, X + 1, Y + 1)
                .Rect("abc", X, Y, X + 1, Y + 1)
                .Rect("1204", X, Y, X + 1, Y + 1)));
            Assert.Equal("CNV-11 INT-28 SV-01 SV-02 SV-03 SV-04 SV-05 XF-01", Ids(f));
            // A survey drawing with an M1211 layer raises INT-25.
            Assert.Contains("INT-25", Ids(Run((FileKind.Survey, new Dxf().Rect("M1211", X, Y, X + 1, Y + 1)))));
        }

        [Fact]
        public void Parcel_rules()
        {
            var f = Run((FileKind.Gvul, new Dxf().Rect("pgvul1", X, Y, X + 100, Y + 100)),
                (FileKind.Parcel, new Dxf()
                .Rect("1601", X, Y, X + 60, Y + 100)
                .Rect("1601", X + 60, Y, X + 100, Y + 100)
                .Rect("1602", X, Y, X + 50, Y + 100)
                .Rect("1602", X + 60, Y, X + 120, Y + 100)
                .Insert("1601", "1601", X + 10, Y + 10, "LOT_NUM", "100", "SLASH", "/", "GUSH_SUFFI", "0", "LEGAL_AREA", "5", "STATUS", "7", "ANALYTIC", "2")
                .Insert("1601", "1601", X + 70, Y + 10, "LOT_NUM", "100", "SLASH", "", "GUSH_SUFFI", "", "LEGAL_AREA", "", "STATUS", "6", "ANALYTIC", "1")
                .Insert("1603", "1603", X + 10, Y + 50, "PARCEL_NUM", "9990", "LOT_NUM", "200", "GUSH_SUFFI", "", "LEGAL_AREA", "1", "ANALYTIC", "0")
                .Insert("1620", "1620", X, Y)));
            Assert.Equal("INT-06 INT-22 PC-04 PC-06 PC-07 PC-08 PC-09 PC-10 PC-11 PC-12 TOP-05", Ids(f, "parcel"));
            // a gap closed in by parcels on every side
            var hole = Run((FileKind.Parcel, new Dxf()
                .Poly("1602", true, X, Y, X + 100, Y, X + 100, Y + 100, X + 70, Y + 100, X + 70, Y + 30, X + 30, Y + 30, X + 30, Y + 100, X, Y + 100)
                .Rect("1602", X, Y + 100, X + 100, Y + 120)));
            Assert.Contains(hole, x => x.RuleId == "TOP-06" && x.Message.Contains("2800"));
        }

        [Fact]
        public void Cross_file_rules_name_the_missing_file()
        {
            var f = Run((FileKind.Plan, new Dxf().Rect("pcell", X, Y, X + 1, Y + 1)
                .Insert("cellno", "scellno", X + 0.5, Y + 0.5, "CELLNO", "1", "CODE", "10", "AREA", "1")));
            // A plan alone gives XF-01 at Info, with a message ending in the missing gvul name.
            var xf = f.Single(x => x.RuleId == "XF-01");
            Assert.EndsWith("חסר קובץ gvul", xf.Message);
            Assert.Equal(Severity.Info, xf.Severity);
        }
    }
}
