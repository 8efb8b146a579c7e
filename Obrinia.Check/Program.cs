using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Obrinia.Core;

namespace Obrinia.Check
{
    /// <summary>The command-line tool that rule XF-02 names: checks a submission folder or .zip, reading the DXF twin beside each DWG.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter o)
        {
            // DxfReader and HebrewFix ask for code pages such as 1255 and 1252.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length != 1) { o.WriteLine("usage: obrinia-check <submission folder or .zip>"); return 2; }
            var findings = new List<Finding>();
            Submission s;
            try { s = Package.Load(args[0], findings); }
            catch (FileNotFoundException e) { o.WriteLine(e.Message + ": " + args[0]); return 2; }
            findings.AddRange(Validator.Run(s));
            foreach (var f in findings) o.WriteLine(f);
            int errors = findings.Count(f => f.Severity == Severity.Error);
            o.WriteLine($"{errors} errors, {findings.Count(f => f.Severity == Severity.Warning)} warnings, {findings.Count(f => f.Severity == Severity.Info)} notes");
            return errors > 0 ? 1 : 0;
        }
    }
}
