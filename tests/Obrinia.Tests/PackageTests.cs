/*
 * Checks Package.Load on folders and zip archives built on disk. It covers which naming, version,
 * role and archive findings are reported for each file, and which drawings reach the returned
 * Submission. Load fills a list the caller owns and returns the Submission. The helpers flatten
 * findings to "rule file" strings so a test can look for an exact pair.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrinia.Core;
using Xunit;
using static Obrinia.Tests.CheckerTests;

namespace Obrinia.Tests
{
    public class PackageTests
    {
        static List<Finding> Load(string path, out Submission s)
        {
            var f = new List<Finding>();
            s = Package.Load(path, f);
            return f;
        }

        /// <summary>
        /// Gives one "RuleId File" string per finding.
        /// </summary>
        static string[] Rules(List<Finding> f) => f.Select(x => x.RuleId + " " + x.File).ToArray();

        [Fact]
        public void Folder_names_versions_and_roles()
        {
            var dir = NewDir();
            // Dwg writes bytes that start with the given header: AC1027 here, the default for the
            // next two files, and "not a" for the parcel file.
            File.WriteAllBytes(Path.Combine(dir, "gvul_1.dwg"), Dwg("AC1027"));
            File.WriteAllBytes(Path.Combine(dir, "GVUL_2.dwg"), Dwg());
            File.WriteAllBytes(Path.Combine(dir, "entity 1.dwg"), Dwg());
            File.WriteAllBytes(Path.Combine(dir, "parcel_1_fix.dwg"), Dwg("not a"));
            Dxf.Gvul().Save(Path.Combine(dir, "gvul_1.dxf"));
            var f = Rules(Load(dir, out var s));
            Assert.Contains("CNV-05 gvul_1.dwg", f);
            Assert.Contains("ZIP-03 GVUL_2.dwg", f);
            Assert.Contains("CNV-02 entity 1.dwg", f);
            Assert.Contains("CNV-03 parcel_1_fix.dwg", f);
            Assert.Contains("ZIP-06 parcel_1_fix.dwg", f);
            Assert.Contains("XF-02 entity 1.dwg", f);
            // The whole folder gets exactly one ZIP-05.
            Assert.Single(f, x => x.StartsWith("ZIP-05"));
            // the gvul twin is read, the plan is missing
            Assert.Equal(new[] { FileKind.Gvul }, s.Files.Keys);
            // The gvul drawing is read from gvul_1.dxf.
            Assert.Equal("gvul_1.dxf", s[FileKind.Gvul].FileName);
        }

        [Fact]
        public void Folder_of_dxf_only_names_the_dxf_files()
        {
            var dir = NewDir();
            Dxf.Gvul().Save(Path.Combine(dir, "gvul_1.dxf"));
            Dxf.Plan().Save(Path.Combine(dir, "plan 1.dxf"));
            var f = Rules(Load(dir, out var s));
            // The space in "plan 1.dxf" is the only finding.
            Assert.Equal(new[] { "CNV-02 plan 1.dxf" }, f);
            Assert.Equal(2, s.Files.Count);
        }

        [Fact]
        public void Zip_rules()
        {
            var dir = NewDir();
            var zip = Path.Combine(dir, "my plan.zip");
            // A member inside sub/ is still reported by its own file name; readme.txt is neither
            // DWG nor DXF.
            Zip(zip, ("sub/gvul_1.dwg", Dwg()), ("plan_1.dwg", Dwg()), ("readme.txt", new byte[] { 1 }));
            var f = Rules(Load(zip, out _));
            Assert.Contains("ZIP-01 my plan.zip", f);
            Assert.Contains("CNV-01 my plan.zip", f);
            Assert.Contains("ZIP-02 readme.txt", f);
            Assert.Contains("XF-02 gvul_1.dwg", f);
            Assert.DoesNotContain(f, x => x.StartsWith("ZIP-05") || x.StartsWith("ZIP-04"));

            var empty = Path.Combine(dir, "empty.zip");
            Zip(empty);
            Assert.Contains("CNV-17 empty.zip", Rules(Load(empty, out _)));

            var bad = Path.Combine(dir, "bad.zip");
            File.WriteAllBytes(bad, new byte[] { 1, 2, 3 });
            Assert.Contains("CNV-16 bad.zip", Rules(Load(bad, out _)));
        }

        [Fact]
        public void Encrypted_member_is_found_in_the_central_directory()
        {
            var dir = NewDir();
            var zip = Path.Combine(dir, "p.zip");
            Zip(zip, ("gvul_1.dwg", Dwg()), ("plan_1.dwg", Dwg()));
            var bytes = File.ReadAllBytes(zip);
            Assert.False(Package.Encrypted(bytes));
            // set bit 0 of the second central-directory header's flags
            int at = -1;
            for (int i = 0, n = 0; i + 4 <= bytes.Length; i++)
                if (System.BitConverter.ToUInt32(bytes, i) == 0x02014B50 && ++n == 2) { at = i; break; }
            bytes[at + 8] |= 1;
            Assert.True(Package.Encrypted(bytes));
            File.WriteAllBytes(zip, bytes);
            // Load reports the encrypted entry as ZIP-04 on the archive.
            Assert.Contains("ZIP-04 p.zip", Rules(Load(zip, out _)));
        }
    }
}
