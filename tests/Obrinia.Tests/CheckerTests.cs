/*
 * Tests of the command-line checker, called through Program.Run with one path and a writer that
 * captures its report. NewDir gives each test its own temporary folder. Dwg and Zip build archive
 * entries whose bytes are only a version tag, while the DXF files beside the archive supply the
 * content that is checked. Exit codes 0, 1 and 2 are asserted for a clean submission, one with
 * errors, and a path that is neither a folder nor a zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Obrinia.Tests
{
    /// <summary>Jobs 1 and 2: the command-line checker on a folder and on a .zip.</summary>
    public class CheckerTests
    {
        internal static string NewDir()
        {
            // A new GUID on each call keeps test folders apart so tests never share files; the "N"
            // format gives 32 hex digits with no hyphens.
            var d = Path.Combine(Path.GetTempPath(), "obrinia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static (int code, string text) Run(string path)
        {
            var o = new StringWriter();
            int code = Obrinia.Check.Program.Run(new[] { path }, o);
            return (code, o.ToString());
        }

        [Fact]
        public void Folder_of_dxf_files_is_checked()
        {
            var dir = NewDir();
            Dxf.Gvul().Save(Path.Combine(dir, "gvul_101-1.dxf"));
            Dxf.Plan().Save(Path.Combine(dir, "plan_101-1.dxf"));
            var (code, text) = Run(dir);
            // The report text serves as the assertion message, so a failure shows what the checker
            // printed.
            Assert.True(code == 0, text);
            Assert.EndsWith("0 errors, 0 warnings, 0 notes" + Environment.NewLine, text);

            // Setting the second cell number to "1" gives two cells with the same number, reported
            // as INT-15.
            Dxf.Plan("1").Save(Path.Combine(dir, "plan_101-1.dxf"));
            (code, text) = Run(dir);
            Assert.Equal(1, code);
            Assert.Contains("[Error] INT-15 plan_101-1.dxf", text);
        }

        /// <summary>
        /// A file body of the version tag followed by four NUL bytes; the default gives "AC1018"
        /// plus four zeros, ten bytes in all.
        /// </summary>
        internal static byte[] Dwg(string version = "AC1018") => System.Text.Encoding.ASCII.GetBytes(version + "\0\0\0\0");

        internal static void Zip(string path, params (string name, byte[] data)[] files)
        {
            // Disposing the archive at the end of the method finishes writing it.
            using var z = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, data) in files)
                using (var s = z.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        }

        [Fact]
        public void Zip_is_checked_with_the_dxf_twins_beside_it()
        {
            var dir = NewDir();
            var zip = Path.Combine(dir, "plan101.zip");
            Zip(zip, ("gvul_101-1.dwg", Dwg()), ("plan_101-1.dwg", Dwg()));
            Dxf.Gvul().Save(Path.Combine(dir, "gvul_101-1.dxf"));
            Dxf.Plan().Save(Path.Combine(dir, "plan_101-1.dxf"));
            var (code, text) = Run(zip);
            Assert.True(code == 0, text);
            Assert.EndsWith("0 errors, 0 warnings, 0 notes" + Environment.NewLine, text);

            // An empty second cell number is reported as INT-26 against the DXF file rather than
            // the zip entry.
            Dxf.Plan("").Save(Path.Combine(dir, "plan_101-1.dxf"));
            (code, text) = Run(zip);
            Assert.Equal(1, code);
            Assert.Contains("[Error] INT-26 plan_101-1.dxf", text);
        }

        [Fact]
        public void A_path_that_is_neither_folder_nor_zip_exits_2()
        {
            var (code, text) = Run(Path.Combine(NewDir(), "missing.zip"));
            Assert.Equal(2, code);
            Assert.Contains("missing.zip", text);
        }
    }
}
