using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obrinia.Core
{
    /// <summary>
    /// Apply guide — the mechanical core.
    ///
    /// Rules GEN-07, GEN-09, INT-19, GEN-11, GEN-08, GV-02, PC-12 and CNV-10 are geometric and need approval.
    /// </summary>
    public static class Fixes
    {
        // ───────────────────────── approval gate ─────────────────────────

        static readonly HashSet<string> Geometric = new HashSet<string>
        {
            "GEN-07", "GEN-09", "INT-19", "GEN-11", "GEN-08", "GV-02", "PC-12", "CNV-10"
        };

        /// <summary>Rules whose effect is the drawing's geometry, which the Excel is authoritative for.</summary>
        public static bool NeedsApproval(string ruleId) => Geometric.Contains(ruleId ?? "");

        // ───────────────────────── text ─────────────────────────

        static readonly Regex Hebrew = new Regex(@"[\u05D0-\u05EA]");

        /// <summary>True when the string holds any letter as the validator defines it.</summary>
        public static bool HasLetters(string s) => s != null && Validator.Letters.IsMatch(s);
        static readonly Regex Latin = new Regex(@"[A-Za-z]");

        /// <summary>Strip MTEXT formatting codes and control characters, and collapse runs of whitespace.</summary>
        public static string CleanText(string s)
        {
            // Null becomes empty, and empty is returned as is.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Order matters. Codes with arguments go first so their text up to ';' is removed
            // whole, and \P must become a space before the next step would delete it. Example:
            // "{\fArial|b0;AB}\PCD" gives "AB CD".
            s = Regex.Replace(s, @"\\[FfHhCcQqWwTtAap][^;\\]*;", "");    // font, height, colour, oblique, width, tracking, align
            s = Regex.Replace(s, @"\\[P~]", " ");                        // paragraph / non-wrapping space
            // Remaining argument-free codes such as \L, \O and \K, a lowercase \p, and group
            // braces are dropped without a space.
            s = Regex.Replace(s, @"\\[PpFfHhCcLlOoKkQqWwTtAa~]|[{}]", "");
            // Tabs and line breaks become spaces, then collapse with other whitespace runs.
            s = Regex.Replace(s, @"[\x00-\x1F]", " ");                   // control characters
            return Regex.Replace(s, @"\s{2,}", " ").Trim();
        }

        /// <summary>Block lines per note: split on MTEXT \P / newline, strip formatting, drop blanks.</summary>
        public static List<string> Lines(string mtext)
            => Regex.Split(mtext ?? "", @"\\P|\r?\n").Select(CleanText).Where(x => x.Length > 0).ToList();

        /// <summary>
        /// Pick the text block by line count: a single Latin line without Hebrew is the English block,
        /// otherwise the block by count. Null when there are no lines or more than three.
        /// </summary>
        public static string TextBlock(IList<string> lines)
        {
            // ["Plan"] gives "etxt", two lines give "txt2", and a single line with Hebrew gives
            // "txt1".
            if (lines == null || lines.Count == 0 || lines.Count > 3) return null;
            if (lines.Count == 1 && Latin.IsMatch(lines[0]) && !Hebrew.IsMatch(lines[0])) return "etxt";
            return "txt" + lines.Count;
        }

        // ───────────────────────── REM ─────────────────────────

        /// <summary>Strip trailing full stops, read in printed order.</summary>
        public static string NoFinalStop(string s)
        {
            // Null and strings without letters, such as "1.5.", are returned unchanged.
            if (!HasLetters(s)) return s;
            // Stops are trimmed in printed order and then converted back, so the stop removed is
            // the one shown last. Repeated stops go too: "abc. ." becomes "abc".
            var t = HebrewFix.Printed(s).TrimEnd();
            while (t.EndsWith(".")) t = t.Substring(0, t.Length - 1).TrimEnd();
            return HebrewFix.ToStored(t);
        }

        /// <summary>Remove parentheses from lettered text and collapse doubled spaces.</summary>
        public static string NoParens(string s)
            => HasLetters(s) && s.IndexOfAny(new[] { '(', ')' }) >= 0
                ? Regex.Replace(s.Replace("(", "").Replace(")", ""), @" {2,}", " ").Trim() : s;

        // ───────────────────────── RR tables ─────────────────────────

        static readonly Regex Zero = new Regex(@"^0+(\.0*)?$");

        /// <summary>An all-zero number (0, 00, 0.0) becomes empty.</summary>
        public static string ZeroToEmpty(string s) => s != null && Zero.IsMatch(s.Trim()) ? "" : s;

        /// <summary>A slash only when there is a sub-serie suffix, nothing without one.</summary>
        public static string Slash(string gushSuffix) => Validator.Suffix(gushSuffix) == "" ? "" : "/";

        // ───────────────────────── geometry (heuristic) ─────────────────────────

        /// <summary>Bulge for a sampled/imported arc: tan(theta/4), negated for clockwise.</summary>
        public static double ArcBulge(double sweep, bool clockwise) => Math.Tan(sweep / 4) * (clockwise ? -1 : 1);

        /// <summary>Circle as two bulge-1 semicircles.</summary>
        public static List<Vertex> Circle(Pt c, double r)
            => new List<Vertex>
            {
                new Vertex(c.X + r, c.Y, 1, 0),
                new Vertex(c.X - r, c.Y, 1, 0)
            };

        /// <summary>Uniform parameter sampling with recursive bisection to tol.</summary>
        public static List<Pt> Sample(Func<double, Pt> at, double t0, double t1, double tol, int steps = 16)
        {
            // The start is added once, and Split appends only segment end points, so adjacent
            // steps leave no duplicate. With steps = 0 only the start is returned.
            var r = new List<Pt> { at(t0) };
            for (var i = 0; i < steps; i++)
            {
                var a = t0 + (t1 - t0) * i / steps;
                var b = t0 + (t1 - t0) * (i + 1) / steps;
                // The last sample is reused as this step's start point rather than evaluated
                // again.
                Split(at, a, b, r[r.Count - 1], at(b), tol, r, 0);
            }
            return r;
        }

        static void Split(Func<double, Pt> at, double a, double b, Pt pa, Pt pb, double tol, List<Pt> r, int depth)
        {
            var m = (a + b) / 2;
            var pm = at(m);
            // Only the midpoint's distance from the chord is tested. Depth stops at 20, so one
            // step splits into at most 2^20 pieces. The left half recurses first, which keeps
            // points in parameter order.
            if (depth < 20 && Geo.DistToSeg(pm, pa, pb) > tol) { Split(at, a, m, pa, pm, tol, r, depth + 1); Split(at, m, b, pm, pb, tol, r, depth + 1); }
            else r.Add(pb);
        }

        /// <summary>Drop coincident samples and, for a closed ring, a last point that repeats the first.</summary>
        public static List<Pt> Flat(IEnumerable<Pt> pts, bool closed)
        {
            var r = new List<Pt>();
            // Points within 1e-6 drawing units count as coincident, and only consecutive repeats
            // are removed.
            foreach (var p in pts) if (r.Count == 0 || Geo.Dist(r[r.Count - 1], p) > 1e-6) r.Add(p);
            // The closing duplicate is dropped only when at least three points are present, so a
            // two-point result keeps both.
            if (closed && r.Count > 2 && Geo.Dist(r[0], r[r.Count - 1]) <= 1e-6) r.RemoveAt(r.Count - 1);
            return r;
        }
    }
}
