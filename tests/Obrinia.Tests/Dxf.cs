/*
 * Builds small DXF text files for the tests with a chained API: Layer and Style write to the
 * TABLES buffer, Block to BLOCKS, and Poly, Insert and Entity to ENTITIES, each returning the same
 * builder. ToString assembles the header from the constructor's version, code page and optional
 * units, then the three buffers in that order. Save writes the result as UTF-8 without a byte
 * order mark unless another encoding is given. A counter starting at 0x100 gives every entity and
 * attribute its own hex handle. Gvul and Plan form a minimal pair that passes the rules, and
 * Plan's second cell number can be changed to raise a finding.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Obrinia.Tests
{
    /// <summary>Writes small DXF text files for the tests.</summary>
    internal sealed class Dxf
    {
        readonly StringBuilder tables = new(), blocks = new(), ents = new();
        readonly string version, codepage;
        readonly int? luprec, insunits;
        /// <summary>
        /// The next handle to hand out; H returns it in uppercase hex and then advances it, so the
        /// first entity gets "100".
        /// </summary>
        int handle = 0x100;

        /// <summary>
        /// A null luprec or insunits leaves that header variable out of the file.
        /// </summary>
        public Dxf(string version = "AC1027", string codepage = "ANSI_1255", int? luprec = 6, int? insunits = 6)
        { this.version = version; this.codepage = codepage; this.luprec = luprec; this.insunits = insunits; }

        /// <summary>
        /// Invariant culture keeps the dot as decimal separator, with up to six decimals and
        /// trailing zeros dropped: 0.5 → "0.5", 200000 → "200000".
        /// </summary>
        static string N(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
        /// <summary>
        /// Each group is two lines, the code and then the value, each ending in LF; doubles go
        /// through N and other values through their default text.
        /// </summary>
        static void G(StringBuilder s, int code, object v) => s.Append(code).Append('\n').Append(v is double d ? N(d) : v).Append('\n');
        string H() => (handle++).ToString("X");

        public Dxf Layer(string name, int flags = 0, int color = 7)
        { G(tables, 0, "LAYER"); G(tables, 2, name); G(tables, 70, flags); G(tables, 62, color); return this; }

        public Dxf Style(string name, string font)
        { G(tables, 0, "STYLE"); G(tables, 2, name); G(tables, 3, font); return this; }

        public Dxf Block(string name, int flags = 0, params string[] tags)
        {
            G(blocks, 0, "BLOCK"); G(blocks, 2, name); G(blocks, 70, flags);
            // Only the tag, code 2, is written for each ATTDEF.
            foreach (var t in tags) { G(blocks, 0, "ATTDEF"); G(blocks, 2, t); }
            G(blocks, 0, "ENDBLK");
            return this;
        }

        /// <summary>An LWPOLYLINE; xy holds x, y pairs, or x, y, bulge triples when bulges is set.</summary>
        public Dxf Poly(string layer, bool closed, params double[] xy) => Poly(layer, closed, false, xy);
        public Dxf Poly(string layer, bool closed, bool bulges, params double[] xy)
        {
            // The vertex count (code 90) is the array length over the stride, so 8 values in pairs
            // give 4.
            G(ents, 0, "LWPOLYLINE"); G(ents, 5, H()); G(ents, 8, layer); G(ents, 90, xy.Length / (bulges ? 3 : 2)); G(ents, 70, closed ? 1 : 0);
            for (int i = 0; i < xy.Length; i += bulges ? 3 : 2)
            { G(ents, 10, xy[i]); G(ents, 20, xy[i + 1]); if (bulges && xy[i + 2] != 0) G(ents, 42, xy[i + 2]); }
            return this;
        }

        public Dxf Rect(string layer, double x0, double y0, double x1, double y1) => Poly(layer, true, x0, y0, x1, y0, x1, y1, x0, y1);

        public Dxf Insert(string name, string layer, double x, double y, params string[] tagValues)
        {
            G(ents, 0, "INSERT"); G(ents, 5, H()); G(ents, 8, layer); G(ents, 2, name); G(ents, 10, x); G(ents, 20, y);
            // With no tag values the insert ends here, with neither the attributes-follow flag nor
            // SEQEND.
            if (tagValues.Length == 0) return this;
            G(ents, 66, 1);
            // Tags and values are read in pairs, and a trailing unpaired tag is skipped; every
            // ATTRIB takes the insert's layer and the HEBTXT style.
            for (int i = 0; i + 1 < tagValues.Length; i += 2)
            { G(ents, 0, "ATTRIB"); G(ents, 5, H()); G(ents, 8, layer); G(ents, 2, tagValues[i]); G(ents, 1, tagValues[i + 1]); G(ents, 7, "HEBTXT"); }
            G(ents, 0, "SEQEND");
            return this;
        }

        /// <summary>Any other entity, its group codes given as code, value pairs.</summary>
        public Dxf Entity(string type, string layer, params object[] codes)
        {
            G(ents, 0, type); G(ents, 5, H()); G(ents, 8, layer);
            // Each code is cast to int, so the codes must be passed as ints.
            for (int i = 0; i + 1 < codes.Length; i += 2) G(ents, (int)codes[i], codes[i + 1]);
            return this;
        }

        /// <summary>The program registers the code pages before anything reads a drawing; so do the tests.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void CodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public override string ToString()
        {
            var s = new StringBuilder();
            G(s, 0, "SECTION"); G(s, 2, "HEADER");
            G(s, 9, "$ACADVER"); G(s, 1, version);
            G(s, 9, "$DWGCODEPAGE"); G(s, 3, codepage);
            if (luprec != null) { G(s, 9, "$LUPREC"); G(s, 70, luprec); }
            if (insunits != null) { G(s, 9, "$INSUNITS"); G(s, 70, insunits); }
            G(s, 0, "ENDSEC");
            G(s, 0, "SECTION"); G(s, 2, "TABLES"); s.Append(tables); G(s, 0, "ENDSEC");
            G(s, 0, "SECTION"); G(s, 2, "BLOCKS"); s.Append(blocks); G(s, 0, "ENDSEC");
            G(s, 0, "SECTION"); G(s, 2, "ENTITIES"); s.Append(ents); G(s, 0, "ENDSEC");
            G(s, 0, "EOF");
            return s.ToString();
        }

        public void Save(string path, Encoding enc = null) => File.WriteAllBytes(path, (enc ?? new UTF8Encoding(false)).GetBytes(ToString()));

        // ---- a small submission that passes the rules ----
        public const double X = 200000, Y = 600000;

        /// <summary>
        /// A 100 × 100 blue line at the base point inside a 300 × 300 hadpasa frame, with the frame
        /// block near its lower-left corner showing SIZE 0, SCALE 500, page 1 of 1.
        /// </summary>
        public static Dxf Gvul() => new Dxf().Layer("pgvul1").Layer("hadpasa").Style("HEBTXT", "hebtxt.shx")
            .Block("hadpasa", 0, "SIZE", "SCALE", "PAGE", "PAGES")
            .Rect("pgvul1", X, Y, X + 100, Y + 100)
            .Rect("hadpasa", X - 100, Y - 100, X + 200, Y + 200)
            .Insert("hadpasa", "hadpasa", X - 90, Y - 90, "SIZE", "0", "SCALE", "500", "PAGE", "1", "PAGES", "1");

        /// <summary>
        /// Two 50 × 100 cells on pcell with cellno blocks at their centres, each with code 10 and
        /// area 5000; secondNo sets the second cell's number.
        /// </summary>
        public static Dxf Plan(string secondNo = "2") => new Dxf().Layer("pcell").Layer("scellno").Style("HEBTXT", "hebtxt.shx")
            .Block("cellno", 0, "CELLNO", "CODE", "AREA")
            .Rect("pcell", X, Y, X + 50, Y + 100)
            .Rect("pcell", X + 50, Y, X + 100, Y + 100)
            .Insert("cellno", "scellno", X + 25, Y + 50, "CELLNO", "1", "CODE", "10", "AREA", "5000")
            .Insert("cellno", "scellno", X + 75, Y + 50, "CELLNO", secondNo, "CODE", "10", "AREA", "5000");
    }
}
