/*
 * Turns DXF text into a Drawing. The bytes are first decoded as ISO-8859-1 to read $ACADVER and
 * $DWGCODEPAGE, decoded again if another encoding is chosen, and then split into group-code/value
 * pairs. The pair list is walked section by section. HEADER, TABLES, BLOCKS and ENTITIES each get
 * the slice before their ENDSEC and fill the shared Drawing, while other sections are skipped.
 * Inside a slice, Objects cuts records at each code-0 pair. Entities keeps one open owner so that
 * VERTEX and ATTRIB records attach to the preceding POLYLINE or INSERT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrinia.Core
{
    /// <summary>
    /// Reads the subset of DXF (text form) that OBRINIA verification needs. \U+XXXX escapes are resolved,
    /// handles are taken as strings, and the file is read as UTF-8 (AC1021 and later) or by $DWGCODEPAGE.
    /// </summary>
    public static class DxfReader
    {
        /// <summary>
        /// Reads the whole file into memory; FileName is set after parsing and holds only the name
        /// part of the path.
        /// </summary>
        public static Drawing Read(string path, FileKind kind)
        {
            var d = Parse(File.ReadAllBytes(path), kind);
            d.FileName = Path.GetFileName(path);
            return d;
        }

        /// <summary>Parse DXF bytes. Handles CRLF and bare-LF line ends.</summary>
        public static Drawing Parse(byte[] bytes, FileKind kind)
        {
            // Group codes are ASCII so they parse under any one-byte superset; only the string values
            // (layer names, notes, label text) can carry non-ASCII, so decode once, correctly.
            var latin = Encoding.GetEncoding(28591).GetString(bytes);
            var enc = PickEncoding(latin);
            // When the fallback code page is chosen, the sniffing string is already the final
            // text, so the bytes are not decoded a second time.
            var text = enc.CodePage == 28591 ? latin : enc.GetString(bytes);
            return Parse(Pairs(text), kind);
        }

        // ───────────── encoding ─────────────

        static Encoding PickEncoding(string latin)
        {
            // AC1021 is the first version whose native encoding is UTF-8.
            if (string.CompareOrdinal(HeaderValue(latin, "$ACADVER") ?? "", "AC1021") >= 0) return new UTF8Encoding(false);
            // A missing $ACADVER compares as the empty string, which sorts below AC1021, so the
            // code page decides.
            var cp = HeaderValue(latin, "$DWGCODEPAGE");
            // Only the trailing digits of the value are used, so ANSI_1252 yields 1252. If the
            // runtime cannot supply that encoding, the empty catch lets it fall through to
            // ISO-8859-1.
            var m = cp == null ? null : Regex.Match(cp, @"(\d+)$");
            if (m != null && m.Success)
                try { return Encoding.GetEncoding(int.Parse(m.Groups[1].Value)); } catch { }
            return Encoding.GetEncoding(28591); // ISO-8859-1 as the fallback.
        }

        /// <summary>The value line after a $HEADER variable name (a 9-code entry, two lines).</summary>
        static string HeaderValue(string text, string name)
        {
            var i = text.IndexOf(name, StringComparison.Ordinal);
            if (i < 0) return null;
            // Takes the first occurrence of the name anywhere in the text and looks at most 200
            // characters ahead. After splitting on LF, element 1 is the group code and element 2
            // the value, so "$ACADVER\r\n  1\r\nAC1027\r\n" gives "AC1027" once trimmed.
            var lines = text.Substring(i, Math.Min(200, text.Length - i)).Split('\n');
            return lines.Length > 2 ? lines[2].Trim() : null;
        }

        // ───────────── tokenizer ─────────────

        sealed class Pair { public int Code; public string Val; }

        static List<Pair> Pairs(string text)
        {
            // Lines alternate code and value, and the loop bound drops a trailing unpaired line.
            var lines = text.Split('\n');
            var g = new List<Pair>(lines.Length / 2);
            for (var i = 0; i + 1 < lines.Length; i += 2)
            {
                // Code lines are fully trimmed, while values keep leading spaces and lose only the
                // CR of a CRLF ending. The error reports the 1-based line of the code.
                if (!int.TryParse(lines[i].Trim(), out var code))
                    throw new InvalidDataException($"DXF: bad group code at line {i + 1}");
                g.Add(new Pair { Code = code, Val = lines[i + 1].TrimEnd('\r') });
            }
            return g;
        }

        // ───────────── DOM ─────────────

        static Drawing Parse(List<Pair> g, FileKind kind)
        {
            var d = new Drawing { Kind = kind };
            int i = 0;
            while (i < g.Count)
            {
                if (g[i].Code == 0 && g[i].Val == "SECTION" && i + 1 < g.Count)
                {
                    // The name is taken from the next pair whatever its code. Without an ENDSEC,
                    // the slice runs to the end of the list and the outer loop stops.
                    string name = g[i + 1].Val.Trim();
                    i += 2;
                    int start = i, end = i;
                    while (end < g.Count && !(g[end].Code == 0 && g[end].Val == "ENDSEC")) end++;
                    switch (name)
                    {
                        case "HEADER": Header(g, start, end, d); break;
                        case "TABLES": Tables(g, start, end, d); break;
                        case "BLOCKS": Blocks(g, start, end, d); break;
                        case "ENTITIES": Entities(g, start, end, d.Entities); break;
                    }
                    // Resumes after ENDSEC, so the pairs of unlisted sections are skipped whole.
                    i = end + 1;
                }
                else i++;
            }
            return d;
        }

        static void Header(List<Pair> g, int i, int end, Drawing d)
        {
            for (; i < end; i++)
            {
                // The pair after a code-9 name is taken as its value regardless of that pair's
                // code. Unparsable numbers leave the Drawing's existing values.
                if (g[i].Code != 9 || i + 1 >= end) continue;
                var val = g[i + 1].Val.Trim();
                switch (g[i].Val.Trim())
                {
                    case "$ACADVER": d.AcadVersion = val; break;
                    case "$LUPREC": if (int.TryParse(val, out var p)) d.LuPrec = p; break;
                    case "$INSUNITS": if (int.TryParse(val, out var u)) d.InsUnits = u; break;
                }
            }
        }

        /// <summary>Split a SECTION..ENDSEC token stream into (name, group-codes-after-name) records.</summary>
        static IEnumerable<(string name, List<Pair> body)> Objects(List<Pair> g, int i, int end)
        {
            // Lazy: a record's body is copied only when enumerated. Pairs before the first code 0
            // are skipped, and a record ends at the next code 0 or at end.
            while (i < end)
            {
                if (g[i].Code != 0) { i++; continue; }
                var name = g[i].Val.Trim();
                int j = i + 1;
                while (j < end && g[j].Code != 0) j++;
                var body = g.GetRange(i + 1, j - i - 1);
                i = j;
                yield return (name, body);
            }
        }

        /// <summary>
        /// The first occurrence wins, so repeated codes such as vertex lists or text chunks need
        /// their own loops.
        /// </summary>
        static string Str(List<Pair> b, int code) { foreach (var e in b) if (e.Code == code) return e.Val; return null; }
        /// <summary>
        /// A missing or unparsable value yields the default. Dbl parses with the invariant culture,
        /// so '.' is the decimal point.
        /// </summary>
        static int Int(List<Pair> b, int code, int def) => int.TryParse(Str(b, code)?.Trim(), out var v) ? v : def;
        static double Dbl(List<Pair> b, int code, double def = 0) => double.TryParse(Str(b, code)?.Trim(), NumberStyles.Float, Inv, out var v) ? v : def;

        static void Tables(List<Pair> g, int i, int end, Drawing d)
        {
            foreach (var (name, b) in Objects(g, i, end))
            {
                if (name == "LAYER")
                {
                    var n = Str(b, 2);
                    if (n == null) continue;
                    // Flag 70 bit 1 means frozen and bit 4 means locked, and a negative colour 62
                    // means off. A later entry of the same name replaces the earlier one.
                    int f = Int(b, 70, 0), c = Int(b, 62, 7);
                    d.Layers[n] = new LayerInfo { Name = n, Frozen = (f & 1) != 0, Locked = (f & 4) != 0, Off = c < 0 };
                }
                else if (name == "STYLE")
                {
                    var n = Str(b, 2);
                    if (n != null) d.StyleFonts[n] = Str(b, 3) ?? "";
                }
            }
        }

        static void Blocks(List<Pair> g, int i, int end, Drawing d)
        {
            // ATTDEF tags go to the block opened by the latest BLOCK until its ENDBLK; outside a
            // block they are ignored.
            BlockDef cur = null;
            foreach (var (name, b) in Objects(g, i, end))
            {
                if (name == "BLOCK")
                {
                    // Flag 70 bit 4 marks an external reference.
                    cur = new BlockDef { Name = Str(b, 2) ?? "", IsXref = (Int(b, 70, 0) & 4) != 0 };
                    if (cur.Name != "") d.Blocks[cur.Name] = cur; // a later block of the same name wins
                }
                else if (name == "ENDBLK") cur = null;
                else if (name == "ATTDEF" && cur != null) cur.AttTags.Add((Str(b, 2) ?? "").Trim());
            }
        }

        static void Entities(List<Pair> g, int i, int end, List<Entity> list)
        {
            Entity open = null;          // POLYLINE header or body INSERT that absorbs SEQEND/VERTEX
            foreach (var (type, b) in Objects(g, i, end))
            {
                // Each kept vertex is stored both as a Vertex with bulge and Z and as a plain Pt
                // in Points, and it can raise MaxAbsZ.
                if (type == "VERTEX" && open is Polyline pl)
                {
                    if ((Int(b, 70, 0) & 16) != 0) continue; // spline control/fit-frame point
                    var p = new Vertex(Dbl(b, 10), Dbl(b, 20), Dbl(b, 42), Dbl(b, 30));
                    pl.Vertices.Add(p);
                    pl.Points.Add(new Pt(p.X, p.Y));
                    pl.MaxAbsZ = Math.Max(pl.MaxAbsZ, Math.Abs(p.Z));
                    continue;
                }
                if (type == "ATTRIB" && open is Insert ins)
                {
                    // The tag is trimmed, the text unescaped, and a missing code-7 style becomes
                    // STANDARD.
                    ins.Attribs.Add(new Attrib(Str(b, 2)?.Trim() ?? "", Unescape(Str(b, 1) ?? ""), Str(b, 7) ?? "STANDARD"));
                    continue;
                }
                if (type == "SEQEND") { open = null; continue; }

                // Any other record ends the current owner, even one that is then skipped.
                open = null;
                if (Str(b, 67)?.Trim() == "1") continue; // paper-space entity in an active model space
                // Every branch of Make builds an entity, so each record that is not skipped is
                // appended in file order.
                var e = Make(type, b);
                list.Add(e);
                // A POLYLINE's VERTEXes follow it; an INSERT's ATTRIBs do when its attributes-follow flag is set.
                if ((e is Polyline && type == "POLYLINE") || (e is Insert && Int(b, 66, 0) == 1)) open = e;
            }
        }

        /// <summary>Build the typed entity. Generic ones keep just layer/color/handle and every x/y in the group.</summary>
        static Entity Make(string type, List<Pair> b)
        {
            Entity e;
            switch (type)
            {
                case "LWPOLYLINE":
                    var lw = new Polyline { ClosedFlag = (Int(b, 70, 0) & 1) != 0 };
                    double z = Dbl(b, 38);
                    // A code 10 starts a new vertex, and the following 20 and 42 set the Y and
                    // bulge of the latest one. The single elevation 38 is the Z of every vertex.
                    // For example, 10=0, 20=0, 42=1, 10=5, 20=0 gives (0,0) with bulge 1 and (5,0)
                    // with bulge 0.
                    foreach (var k in b)
                        if (k.Code == 10) lw.Vertices.Add(new Vertex(D(k.Val), 0, 0, z));
                        else if (k.Code == 20 && lw.Vertices.Count > 0) lw.Vertices[lw.Vertices.Count - 1].Y = D(k.Val);
                        else if (k.Code == 42 && lw.Vertices.Count > 0) lw.Vertices[lw.Vertices.Count - 1].Bulge = D(k.Val);
                    foreach (var v in lw.Vertices) lw.Points.Add(new Pt(v.X, v.Y));
                    lw.MaxAbsZ = Math.Abs(z);
                    e = lw; break;
                case "POLYLINE":
                    // Flag bits 8, 16 and 64 each count as 3D. The vertices are added later by
                    // Entities.
                    int flags = Int(b, 70, 0);
                    e = new Polyline { ClosedFlag = (flags & 1) != 0, Is3D = (flags & (8 | 16 | 64)) != 0,
                                       MaxAbsZ = Math.Abs(Dbl(b, 30)) };
                    break;
                case "INSERT": var ins = new Insert { Name = Str(b, 2) ?? "", X = Dbl(b, 10), Y = Dbl(b, 20), Rotation = Dbl(b, 50) };
                               // The insertion point is the entity's only entry in Points.
                               ins.Points.Add(ins.At); e = ins; break;
                case "TEXT":
                case "MTEXT":
                    var sb = new StringBuilder();
                    // Code-3 chunks are joined in file order, and the code-1 value goes last
                    // before the whole text is unescaped.
                    foreach (var k in b) if (k.Code == 3) sb.Append(k.Val);
                    sb.Append(Str(b, 1));
                    e = new TextEntity { Value = Unescape(sb.ToString()), Style = Str(b, 7) ?? "STANDARD" };
                    AddXY(e, b, type); break;
                default: e = new Entity(); AddXY(e, b, type); break;
            }
            // Defaults when absent: layer 0, colour 256, linetype BYLAYER and lineweight -1.
            e.Type = type;
            e.Handle = Str(b, 5)?.Trim() ?? "";
            e.Layer = Str(b, 8)?.Trim() ?? "0";
            e.Color = Int(b, 62, 256);
            e.Linetype = Str(b, 6)?.Trim() ?? "BYLAYER";
            e.LineWeight = Int(b, 370, -1);
            return e;
        }

        /// <summary>Every x in a group is followed by its y (11..18 → 21..28 elsewhere); pair them.</summary>
        static void AddXY(Entity e, List<Pair> b, string type)
        {
            // These types keep only code 10, since their other x codes are vectors rather than
            // points. DIMENSION keeps its definition points 10, 11 and 13 to 16, and SPLINE its
            // control and fit points 10 and 11, not its start and end tangents 12 and 13.
            var codes = type == "MTEXT" || type == "ELLIPSE" || type == "RAY" || type == "XLINE" ? new[] { 10 }
                      : type == "DIMENSION" ? new[] { 10, 11, 13, 14, 15, 16 } : type == "SPLINE" ? new[] { 10, 11 } : null;
            // The first x/y pair found in a HATCH is not added to Points, though its Z still
            // counts.
            bool hatch = type == "HATCH";
            for (var i = 0; i < b.Count; i++)
            {
                int x = b[i].Code;
                // Only x codes 10 to 18 start a point, filtered by codes when set. For a LINE with
                // 10=1, 20=2, 30=-3, 11=4, 21=5, 31=0, this adds (1,2) and (4,5) and raises
                // MaxAbsZ to at least 3.
                if (x < 10 || x > 18 || (codes != null && Array.IndexOf(codes, x) < 0)) continue;
                for (var j = i + 1; j < b.Count && j < i + 3; j++)
                    if (b[j].Code == x + 10) { if (hatch) { hatch = false; break; } e.Points.Add(new Pt(D(b[i].Val), D(b[j].Val))); break; }
                // The z is searched within the next three pairs and is used even when no matching
                // y was found.
                for (var j = i + 1; j < b.Count && j < i + 4; j++)
                    if (b[j].Code == x + 20) { e.MaxAbsZ = Math.Max(e.MaxAbsZ, Math.Abs(D(b[j].Val))); break; }
            }
        }

        /// <summary>
        /// Unparsable text reads as 0.
        /// </summary>
        static double D(string s) => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var v) ? v : 0;

        /// <summary>Non-ASCII characters are written as \U+XXXX; expand them.</summary>
        static string Unescape(string s)
        {
            // Each match becomes one UTF-16 char from its four hex digits, so \U+00E9 becomes é.
            return UniEsc.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex UniEsc = new Regex(@"\\U\+([0-9A-Fa-f]{4})");
    }
}
