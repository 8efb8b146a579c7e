/*
 * Checks a submission of DXF drawings against a catalog of layer, block and attribute rules and
 * returns a list of findings. Run first applies the general checks to every drawing, then one
 * kind-specific pass to each kind that is present. Those passes compare geometry across files
 * through clipping operations. All passes share one Ctx, which holds the options, collects
 * findings in the order they are raised and caches the closed polygons of each drawing and layer.
 * Checks that need another file report XF-01 through Ctx.Need and stop when that file is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrinia.Core
{
    /// <summary>בודק קבצי DXF של הגשה</summary>
    public static class Validator
    {
        /// <summary>
        /// Minimum flattened length of a polyline, in drawing units; both IsTiny and the GEN-11
        /// check in PolylineChecks compare against it.
        /// </summary>
        public const double TinyLength = 0.2;

        /// <summary>
        /// Passing no options uses a default ValidationOptions. The general pass runs on every
        /// drawing before any kind-specific pass, so its findings come first in the result.
        /// </summary>
        public static List<Finding> Run(Submission s, ValidationOptions? o = null)
        {
            var ctx = new Ctx(s, o ?? new ValidationOptions());
            // Each kind-specific pass below runs only when the submission holds a drawing of that
            // kind. Cross-file checks inside those passes go through Ctx.Need.
            foreach (var d in s.Files.Values) General(ctx, d);
            var g = s[FileKind.Gvul];    if (g != null) Gvul(ctx, g);
            var p = s[FileKind.Plan];    if (p != null) Plan(ctx, p);
            var e = s[FileKind.Entity];  if (e != null) EntityFile(ctx, e);
            var v = s[FileKind.Survey];  if (v != null) Survey(ctx, v);
            var l = s[FileKind.Parcel];  if (l != null) Parcel(ctx, l);
            return ctx.Findings;
        }

        /// <summary>
        /// Measures length the same way PolylineChecks does for GEN-11. Closure is decided with the
        /// point tolerance, and arcs are flattened to chords within the arc tolerance, so callers
        /// outside this class agree with the validator about which polylines are tiny.
        /// </summary>
        public static bool IsTiny(Polyline p, ValidationOptions o)
        {
            var closed = Geo.IsClosed(p, o.PointTolerance);
            return Geo.Length(Geo.Flatten(p, o.ArcChordTolerance, closed), closed) < TinyLength;
        }

        /// <summary>
        /// Builds the set of characters used by the INT-18 heuristic. It holds the 27 byte values
        /// starting at 128, taken both as raw chars and as decoded by code page 1255.
        /// </summary>
        private static string DosChars()
        {
            var ascii = Enumerable.Range(128, 27).Select(i => (byte)i).ToArray();
            var u = new string(ascii.Select(x => (char)x).ToArray());
            // If GetEncoding throws, for example because the code page is not registered, the set
            // falls back to the raw chars alone.
            try { return u + Encoding.GetEncoding(1255).GetString(ascii); }
            catch { return u; }
        }

        private static bool Is(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matches any single Latin letter or any character in the Hebrew Unicode block, U+0590 to
        /// U+05FF.
        /// </summary>
        internal static readonly Regex Letters = new Regex(@"[A-Za-z\u0590-\u05FF]");
        private static readonly string DosHebrew = DosChars();

        /// <summary>
        /// Compared against the font file name with its extension removed and lowercased. "hebtxt",
        /// "mvt-" followed by letters, or one digit from 1 to 7 all match.
        /// </summary>
        private static readonly Regex OfficialFont = new Regex(@"^(hebtxt|mvt-[a-z]+|[1-7])$", RegexOptions.IgnoreCase);

        // ---------- 1. קובץ כללי ----------

        private static readonly HashSet<string> KnownTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "LWPOLYLINE", "POLYLINE", "INSERT", "TEXT", "MTEXT", "HATCH", "DIMENSION", "LINE" };

        /// <summary>
        /// Matches layer names such as "1603" or "M1605". In survey drawings these layers are
        /// reported by Survey as SV-01 instead of as unknown layers.
        /// </summary>
        private static readonly Regex Cadastral = new Regex(@"^M?160[1-7]$", RegexOptions.IgnoreCase);

        private static readonly int[] Sizes = { 0, 2, 3, 5, 6, 7, 8, 9 };

        /// <summary>
        /// Group 1 is the numeric part of a cell number and group 2 is an optional single letter.
        /// For "12A" the groups are "12" and "A", and for "12" group 2 is empty.
        /// </summary>
        private static readonly Regex CellNo = new Regex(@"^([0-9]+)([A-Za-z]?)$");

        /// <summary>
        /// Each entry is "block:tag". EntityFile splits each entry on the colon and reports every
        /// insert of that block whose tag value is empty.
        /// </summary>
        private static readonly string[] Numbered =
            { "mitno:MITNO", "kayno:KAYNO", "spublic:NO", "embldg:NO", "mitkan:NO", "mshimur:NO", "ssiteshimur:NO", "archaeology:NO", "andarta:NO" };

        /// <summary>
        /// Survey dates must parse exactly under one of these patterns with the invariant culture;
        /// any other form is reported as unparsable.
        /// </summary>
        private static readonly string[] DateFormats =
            { "d/M/yyyy", "dd/MM/yyyy", "d.M.yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "d-M-yyyy", "d/M/yy", "d.M.yy" };

        /// <summary>
        /// Checks that apply to every drawing: header variables, layer states, xrefs, entity
        /// placement and properties, and the per-type checks. It also covers unknown, empty and
        /// missing layers. Polylines and inserts are passed on to PolylineChecks and InsertChecks,
        /// together with the layer kind taken from the catalog.
        /// </summary>
        private static void General(Ctx c, Drawing d)
        {
            var o = c.Options;
            // The "is" patterns are false when the header value is null, so a missing LUPREC or
            // INSUNITS is not reported.
            if (d.LuPrec is < 6) c.Add("GEN-01", d, detail: $"LUPREC={d.LuPrec}");
            if (d.InsUnits is not (null or 0 or 6)) c.Add("GEN-02", d, detail: $"INSUNITS={d.InsUnits}");

            foreach (var l in d.Layers.Values)
            {
                // Frozen or off layers are always reported. Locked layers are reported only when
                // Files.KindOfLayer gives a non-null result for the name. The detail lists
                // whichever states apply, joined by commas.
                if (l.Frozen || l.Off || (l.Locked && Files.KindOfLayer(l.Name) != null))
                    c.Add("CNV-13", d, detail: $"שכבה {l.Name}: " +
                        string.Join(", ", new[] { l.Frozen ? "קפואה" : null, l.Locked ? "נעולה" : null, l.Off ? "כבויה" : null }.Where(x => x != null)));
            }
            foreach (var b in d.Blocks.Values.Where(b => b.IsXref))
                c.Add("GEN-13", d, detail: $"בלוק {b.Name}");

            // seen collects every layer that has at least one entity; the empty-layer and
            // required-layer checks below depend on it. byLayer counts entities on each unknown
            // layer and keeps the first one as the anchor for a single GEN-03 finding per layer.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var byLayer = new Dictionary<string, (Entity e, int n)>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in d.Entities)
            {
                seen.Add(e.Layer);
                var spec = Catalog.Layer(d.Kind, e.Layer);
                // In survey drawings, layers that match Cadastral or do not start with "M" are
                // left out of the unknown-layer count. Survey reports those layers itself as SV-01
                // or CNV-11.
                if (Is(e.Layer, "0")) c.Add("INT-09", d, e, e.Type);
                else if (Is(e.Layer, "Defpoints")) c.Add("INT-10", d, e, e.Type);
                else if (spec == null && !(d.Kind == FileKind.Survey &&
                    (Cadastral.IsMatch(e.Layer) || !e.Layer.StartsWith("M", StringComparison.OrdinalIgnoreCase))))
                    byLayer[e.Layer] = byLayer.TryGetValue(e.Layer, out var t) ? (t.e, t.n + 1) : (e, 1);

                // A layer with no catalog entry, or one marked "ignore", is treated as
                // LayerKind.Any, so the layer-kind checks in PolylineChecks and InsertChecks do
                // not apply to it.
                var kind = spec == null || spec.Status == "ignore" ? LayerKind.Any : spec.Kind;
                if (e.Points.Any(p => p.X < o.MinX || p.X > o.MaxX || p.Y < o.MinY || p.Y > o.MaxY))
                {
                    // Only the first point outside the configured bounds is reported. An X below
                    // 10000 selects the message for an entity near the origin.
                    var bad = e.Points.First(p => p.X < o.MinX || p.X > o.MaxX || p.Y < o.MinY || p.Y > o.MaxY);
                    c.Add("INT-07", d, e, bad.X < 10000
                        ? $"{e.Type} ליד 0,0 ({bad}) - כנראה ישות נסתרת"
                        : $"{e.Type} ב-{bad}", at: bad);
                }
                // 256 for color and -1 for lineweight are the DXF "by layer" values. Any property
                // not set to follow its layer raises GEN-12, which lists all three values.
                if (e.Color != 256 || !Is(e.Linetype, "BYLAYER") || e.LineWeight != -1)
                    c.Add("GEN-12", d, e, $"{e.Type}: צבע {e.Color}, סוג קו {e.Linetype}, עובי {e.LineWeight}");
                switch (e.Type.ToUpperInvariant())
                {
                    case "LINE":
                        c.Add("GEN-06", d, e, "שכבה " + e.Layer); break;
                    case "HATCH":
                        c.Add("GEN-08", d, e, "שכבה " + e.Layer); break;
                    case "TEXT" or "MTEXT":
                        // Text is allowed on survey layers matching M120x for x from 1 to 4, with
                        // or without the M. Everywhere else, TEXT and MTEXT raise CNV-10.
                        if (d.Kind == FileKind.Survey && Regex.IsMatch(e.Layer, @"^M?120[1-4]$", RegexOptions.IgnoreCase))
                            break;
                        c.Add("CNV-10", d, e, e.Type + " בשכבה " + e.Layer);
                        break;
                    // The order of the DIMENSION cases matters. Survey drawings give CNV-07.
                    // Entity drawings on layer "dim" give GEN-10 at the catalog severity. Every
                    // other dimension gives GEN-10 forced to Error.
                    case "DIMENSION" when d.Kind == FileKind.Survey: c.Add("CNV-07", d, e); break;
                    case "DIMENSION" when d.Kind == FileKind.Entity && Is(e.Layer, "dim"): c.Add("GEN-10", d, e); break;
                    case "DIMENSION": c.Add("GEN-10", d, e, "שכבה " + e.Layer, sev: Severity.Error); break;
                    case "LWPOLYLINE" or "POLYLINE":
                        PolylineChecks(c, d, (Polyline)e, kind); break;
                    case "INSERT":
                        InsertChecks(c, d, (Insert)e, spec, kind); break;
                    default:
                        c.Add("GEN-07", d, e, e.Type + " בשכבה " + e.Layer); break;
                }
            }
            // Produces one finding per unknown layer, anchored at that layer's first entity, with
            // the entity count in the detail.
            foreach (var kv in byLayer)
                c.Add("GEN-03", d, kv.Value.e, $"שכבה {kv.Key} ({kv.Value.n} ישויות)");
            // Layers that are declared but have no entities, are not "0" or "Defpoints" and are
            // not in the catalog are reported as GEN-03, downgraded to a warning.
            foreach (var l in d.Layers.Keys)
                if (!seen.Contains(l) && !Is(l, "0") && !Is(l, "Defpoints") && Catalog.Layer(d.Kind, l) == null)
                    c.Add("GEN-03", d, detail: "שכבה ריקה " + l, sev: Severity.Warning);

            // Converted survey drawings drop M1210 from the required list and require HEB_SURVEY
            // and HEB1210 instead. Converted entity drawings also require HEB_ENTITY.
            var required = Catalog.LayersOf(d.Kind).Where(s => s.Mandatory).Select(s => s.Name).ToList();
            if (d.IsConverted && d.Kind == FileKind.Survey) { required.Remove("M1210"); required.Add("HEB_SURVEY"); required.Add("HEB1210"); }
            if (d.IsConverted && d.Kind == FileKind.Entity) required.Add("HEB_ENTITY");
            // A required "scellno" layer is satisfied by entities on "spcellno". The detail tells
            // a declared but empty layer apart from one that is not declared at all.
            foreach (var l in required)
                if (!seen.Contains(l) && !(Is(l, "scellno") && seen.Contains("spcellno")))
                    c.Add("INT-11", d, detail: d.Layers.ContainsKey(l) ? "שכבה " + l + " ריקה" : "חסרה שכבה " + l);
        }

        /// <summary>
        /// Geometry checks for one polyline, given the kind of its layer. Elevation and
        /// duplicate-vertex checks run for every layer. The remaining checks need the flattened
        /// point list: closure, length, self-intersection, spikes and zero area.
        /// </summary>
        private static void PolylineChecks(Ctx c, Drawing d, Polyline p, LayerKind kind)
        {
            var o = c.Options;
            // A true 3D polyline or mesh keeps the catalog severity. A flat polyline with any
            // elevation above 1e-9 gets only a warning.
            if (p.Is3D) c.Add("GEN-09", d, p, "POLYLINE תלת-ממדי או רשת");
            else if (p.MaxAbsZ > 1e-9) c.Add("GEN-09", d, p, $"גובה Z={p.MaxAbsZ:0.###}", sev: Severity.Warning);

            // Only the first duplicate vertex is reported, so each polyline yields at most one
            // GEN-14.
            foreach (var dp in Geo.DuplicateVertices(p, o.PointTolerance).Take(1))
                c.Add("GEN-14", d, p, at: dp);

            // Polylines on a point layer, meaning a layer for blocks, are reported and skip every
            // later geometric check.
            if (kind == LayerKind.Point) { c.Add("INT-08", d, p, "פוליליין בשכבת בלוקים " + p.Layer); return; }

            bool polygon = kind == LayerKind.Polygon;
            var closed = Geo.IsClosed(p, o.PointTolerance);
            if (polygon && !closed) c.Add("INT-19", d, p, "שכבה " + p.Layer);

            var pts = Geo.Flatten(p, o.ArcChordTolerance, closed);
            // Uses the same measure as IsTiny. A closed ring counts its closing segment in the
            // length.
            if (Geo.Length(pts, closed) < TinyLength)
                c.Add("GEN-11", d, p, $"אורך {Geo.Length(pts, closed):0.###} מ'");
            // With fewer than two flattened points there are no segments, so the intersection and
            // sliver checks cannot run.
            if (pts.Count < 2) return;

            bool pcell = d.Kind == FileKind.Plan && Is(p.Layer, "pcell");
            bool parcel = d.Kind == FileKind.Parcel && (Is(p.Layer, "1601") || Is(p.Layer, "1602"));
            // Only the first self-intersection is reported. Open polylines give INT-03, closed
            // pcell polylines give INT-01 and any other closed polyline gives INT-02.
            foreach (var s in Geo.SelfIntersections(pts, closed, o.PointTolerance).Take(1))
                c.Add(!closed ? "INT-03" : pcell ? "INT-01" : "INT-02", d, p, at: s);

            if (closed && pts.Count >= 3)
            {
                var sp = Geo.Spikes(pts, o.PointTolerance, 0.5);
                // The zero-area test uses the area of the polyline itself rather than the
                // flattened points. A closed ring is flagged when it has a spike or when its area
                // is below the tolerance.
                bool zero = Geo.Area(p) < o.AreaTolerance;
                if (sp.Count > 0 || zero)
                {
                    // The finding is placed at the first spike, or at the first vertex when only
                    // the area test failed. pcell rings give INT-05, parcel rings give INT-04 and
                    // all others give INT-02 marked as a sliver.
                    var at = sp.Count > 0 ? sp[0] : pts[0];
                    if (pcell) c.Add("INT-05", d, p, at: at);
                    else if (parcel) c.Add("INT-04", d, p, at: at);
                    else c.Add("INT-02", d, p, "סליבר", at: at);
                }
            }
        }

        // ---------- בלוקים ----------
        private static void InsertChecks(Ctx c, Drawing d, Insert ins, LayerSpec? layer, LayerKind kind)
        {
            // Checks one block insert: the catalog entry, the layer placement, the set of
            // attribute tags, and the text and font of each attribute. Names starting with "*"
            // skip every check here, including the attribute checks. Unknown blocks raise GEN-04
            // but still go through the attribute checks below.
            if (ins.Name.StartsWith("*")) return;

            var spec = Catalog.Block(d.Kind, ins.Name);
            if (spec == null)
                c.Add("GEN-04", d, ins, "בלוק " + ins.Name + " בשכבה " + ins.Layer);
            else
            {
                // An empty Layer in the spec places no constraint on the layer. "cellno" inserts
                // on "spcellno" and every "SPPREF" insert are exempt from the layer rule.
                if (spec.Layer != "" && !Is(spec.Layer, ins.Layer) &&
                    !(Is(ins.Name, "cellno") && Is(ins.Layer, "spcellno")) && !Is(ins.Name, "SPPREF"))
                    c.Add("GEN-15", d, ins, "בלוק " + ins.Name + " בשכבה " + ins.Layer + ", צריך " + spec.Layer);
                else if (kind != LayerKind.Any && kind != LayerKind.Point &&
                    (layer == null || !layer.Blocks.Any(n => Is(n, ins.Name))))
                    c.Add("INT-08", d, ins, $"בלוק {ins.Name} בשכבה {ins.Layer} ({kind})");

                // Tags are compared without regard to case. Extra tags are collected only for
                // strict specs, so in practice both missing and extra tags are reported only when
                // the spec is strict.
                var have = new HashSet<string>(ins.Attribs.Select(a => a.Tag), StringComparer.OrdinalIgnoreCase);
                var missing = spec.Tags.Where(t => !have.Contains(t)).ToList();
                var extra = spec.Strict ? have.Where(t => !spec.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList() : new List<string>();
                if (missing.Count > 0 && spec.Strict || extra.Count > 0)
                    c.Add("GEN-05", d, ins, "בלוק " + ins.Name +
                        (missing.Count > 0 ? "; חסר: " + string.Join(", ", missing) : "") +
                        (extra.Count > 0 ? "; מיותר: " + string.Join(", ", extra) : ""));
            }

            foreach (var a in ins.Attribs)
            {
                var v = a.Value ?? "";
                // Flags control characters, MTEXT format codes such as \P or \f, and curly braces
                // in attribute values.
                if (Regex.IsMatch(v, @"[\x00-\x1F]|\\[PpFfHhCcLlOoKkQqWwTtAa~]|[{}]"))
                    c.Add("CNV-09", d, ins, ins.Name + "." + a.Tag);
                // INT-18 applies only when the value has no Hebrew letters but contains at least
                // three characters from the DosHebrew set.
                if (!Regex.IsMatch(v, "[א-ת]") && v.Count(ch => DosHebrew.IndexOf(ch) >= 0) >= 3)
                    c.Add("INT-18", d, ins, ins.Name + "." + a.Tag + ": נראה כמו עברית DOS (קוד 862)");
                if (HebrewFix.LooksLogical(v))
                    c.Add("TXT-06", d, ins, ins.Name + "." + a.Tag + " = \"" + v.Trim() + "\"");
                if (Regex.IsMatch(v, "[א-ת]") && v.IndexOfAny(new[] { '\'', '`' }) >= 0)
                    c.Add("TXT-07", d, ins, ins.Name + "." + a.Tag + " = \"" + HebrewFix.Printed(v).Trim() + "\"");

                // Letters matches Latin letters as well as Hebrew, so these checks apply to any
                // value that contains a letter.
                bool hebrew = Letters.IsMatch(v);
                // TXT-01 is raised when the style has no font entry, or when the font file name
                // does not match OfficialFont. It is skipped for "etxt" inserts and for drawings
                // whose kind is the enum's default value.
                if (hebrew && d.Kind != default(FileKind) && !Is(ins.Name, "etxt") &&
                    (!d.StyleFonts.TryGetValue(a.Style ?? "", out var f) || !OfficialFont.IsMatch(Path.GetFileNameWithoutExtension(f ?? "").ToLowerInvariant())))
                    c.Add("TXT-01", d, ins, $"{ins.Name}.{a.Tag}: סגנון {a.Style}, גופן {f ?? "לא מוגדר"}");
                if (hebrew)
                {
                    if (d.Kind is FileKind.Survey or FileKind.Entity)
                    {
                        // TXT-02 and TXT-03 test the printed form from HebrewFix.Printed, while
                        // TXT-04 tests the trimmed raw value.
                        var t = v.Trim();
                        var printed = HebrewFix.Printed(t);
                        if (Regex.IsMatch(printed, @"^\d") && Regex.IsMatch(printed, @"[\u0590-\u05FF\s]")) c.Add("TXT-02", d, ins, ins.Name + "." + a.Tag + " = \"" + printed + "\"");
                        if (printed.EndsWith(".")) c.Add("TXT-03", d, ins, ins.Name + "." + a.Tag + " = \"" + printed + "\"");
                        if (t.IndexOfAny(new[] { '(', ')' }) >= 0) c.Add("TXT-04", d, ins, ins.Name + "." + a.Tag + " = \"" + t + "\"");
                    }
                }
            }
        }

        /// <summary>
        /// NumberStyles.None allows no sign, no decimal point and no group separators. After
        /// trimming, "007" parses to 7, while "-5", "+5" and "1,000" all fail.
        /// </summary>
        private static bool Int(string? s, out int v) => int.TryParse((s ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out v);

        private static bool Empty(string? s) => string.IsNullOrWhiteSpace(s);
        /// <summary>
        /// Treats "0", "000", "0." and "0.00" as zero. "0.5" and ".0" do not count.
        /// </summary>
        private static bool EmptyOrZero(string? s) => Empty(s) || Regex.IsMatch(s!.Trim(), @"^0+(\.0*)?$");

        /// <summary>המרכז בתוך מצולע; מרכז בדיוק על צלע אינו שייך לאף אחד</summary>
        private static List<int> Containing(Pt p, List<(Polyline p, List<Pt> r)> polys, double tol)
        {
            // Returns the index of every polygon that strictly contains the point. A point inside
            // overlapping polygons counts for each of them.
            var r = new List<int>();
            for (int i = 0; i < polys.Count; i++) if (Geo.PointInRing(p, polys[i].r, tol) == 1) r.Add(i);
            return r;
        }

        /// <summary>
        /// Runs one clipping operation and reports each resulting piece above the area tolerance as
        /// its own finding, with its area to four decimals, its location and its ring.
        /// </summary>
        private static void Pieces(Ctx c, string rule, Drawing d, Entity? e, Clipper2Lib.ClipType op,
            Clipper2Lib.PathsD a, Clipper2Lib.PathsD b, string what)
        {
            foreach (var pc in Topo.Pieces(op, a, b, c.Options.AreaTolerance))
                c.Add(rule, d, e, $"{what}: {pc.Area:0.####} מ\"ר", at: pc.At, shape: pc.Ring);
        }

        /// <summary>חפיפות בין פוליגונים</summary>
        private static void Overlaps(Ctx c, string rule, Drawing d, List<(Polyline p, List<Pt> r)> polys, string? islandRule = null)
        {
            // Compares every pair once, which is quadratic in the polygon count. The zero-margin
            // bounding-box test skips pairs that cannot intersect before any clipping is done.
            var box = polys.Select(p => Geo.Box.Of(p.r)).ToList();
            for (int i = 0; i < polys.Count; i++) for (int j = i + 1; j < polys.Count; j++)
            {
                if (!box[i].Overlaps(box[j], 0)) continue;
                var a = Topo.Paths(new[] { polys[i].r });
                var b = Topo.Paths(new[] { polys[j].r });
                var pc = Topo.Pieces(Clipper2Lib.ClipType.Intersection, a, b, c.Options.AreaTolerance);
                if (pc.Count == 0) continue;
                // m is the total area of the intersection pieces. If it equals the smaller
                // polygon's area within the tolerance, one polygon lies wholly inside the other
                // and islandRule applies. For example, a 20 m² ring inside a 100 m² ring overlaps
                // by 20, which equals the smaller area.
                var m = pc.Sum(x => x.Area);
                // The finding is attached to the first polygon of the pair and placed at the first
                // intersection piece.
                if (islandRule != null && Math.Abs(m - Math.Min(Geo.Area(polys[i].p), Geo.Area(polys[j].p))) <= c.Options.AreaTolerance)
                    c.Add(islandRule, d, polys[i].p, "ידיות " + polys[i].p.Handle + ", " + polys[j].p.Handle, at: pc[0].At, shape: pc[0].Ring);
                else
                    c.Add(rule, d, polys[i].p, $"עם {polys[j].p.Handle}: {m:0.####} מ\"ר", at: pc[0].At, shape: pc[0].Ring);
            }
        }

        /// <summary>חור בין פוליגונים שאינו פוליגון משלו</summary>
        private static void Holes(Ctx c, string rule, Drawing d, List<(Polyline p, List<Pt> r)> polys, string what)
        {
            // Unions all rings with the NonZero fill rule into a PolyTreeD. The children of each
            // top-level outer polygon are the holes left between the polygons. Only this second
            // level of the tree is examined.
            var t = new Clipper2Lib.PolyTreeD();
            Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Union,
                Topo.Paths(polys.Select(p => p.r)), null, t, Clipper2Lib.FillRule.NonZero, Topo.Precision);
            for (int i = 0; i < t.Count; i++)
            {
                var outer = t[i];
                for (int j = 0; j < outer.Count; j++)
                {
                    var h = outer[j].Polygon;
                    // The hole area is taken as an absolute value because Clipper gives holes the
                    // opposite orientation to outers.
                    var m = Math.Abs(Clipper2Lib.Clipper.Area(h));
                    var shape = h.Select(q => new Pt(q.x, q.y)).ToList();
                    if (m > c.Options.AreaTolerance) c.Add(rule, d, detail: $"{what}: {m:0.####} מ\"ר", at: Geo.Centroid(shape), shape: shape);
                }
            }
        }

        /// <summary>
        /// Callers must first make sure a Gvul drawing exists. The rings come from the Ctx cache,
        /// so their closure and flattening match every other use of pgvul1.
        /// </summary>
        private static Clipper2Lib.PathsD GvulUnion(Ctx c)
            => Topo.Union(c.Polygons(c.Submission[FileKind.Gvul]!, "pgvul1").Select(p => p.r));

        // ---------- 5. קובץ תכנית ----------
        private static void Gvul(Ctx c, Drawing d)
        {
            // Checks the boundary drawing. It covers overlapping pgvul1 polygons and any use of
            // pgvul2, then the print and enlargement frames through Frames. It also checks
            // coverage of the boundary by print frames, the SPPREF blocks and the print scale
            // recommended for the boundary area.
            var tol = c.Options.PointTolerance;
            var gvul = c.Polygons(d, "pgvul1");
            Overlaps(c, "GV-01", d, gvul);
            if (d.OnLayer("pgvul2").Any()) c.Add("GV-02", d, d.OnLayer("pgvul2").First());

            var had  = c.Polygons(d, "hadpasa");
            Frames(c, d, had, "hadpasa", true);
            var gdol = c.Polygons(d, "hagdala");
            Frames(c, d, gdol, "Hagdala", false);

            // fu is the union of all print frames. The uncovered-area check and the
            // enlargement-frame check both subtract it.
            var fu = Topo.Union(had.Select(f => f.r));
            if (gvul.Count > 0)
                Pieces(c, "INT-12", d, null, Clipper2Lib.ClipType.Difference,
                    Topo.Union(gvul.Select(g => g.r)), fu, "שטח לא מכוסה");

            foreach (var f in gdol)
                Pieces(c, "GV-10", d, f.p, Clipper2Lib.ClipType.Difference, Topo.Paths(new[] { f.r }), fu, "מסגרת הגדלה מחוץ למסגרות ההדפסה");

            var blocks = d.Inserts("SPPREF").ToList();
            // cnt counts the SPPREF blocks whose insertion point lies strictly inside each print
            // frame.
            var cnt = new int[had.Count];
            foreach (var b in blocks)
            {
                var inside = Containing(b.At, had, tol);
                if (inside.Count == 0) c.Add("GV-11", d, b, "הבלוק לא בתוך מסגרת הדפסה");
                foreach (var j in inside) cnt[j]++;
                foreach (var t in new[] { "PAGENO", "SCALE_S", "SCALE_H", "SHOWMAP" })
                    if (Empty(b.Get(t))) c.Add("GV-11", d, b, t + " ריק");
                var map = b.Get("SHOWMAP");
                // SHOWMAP must be exactly "0" or "1" when present; an empty value is already
                // reported by the loop above.
                if (!Empty(map) && map != "0" && map != "1") c.Add("GV-11", d, b, "SHOWMAP=" + map);
                if ((b.Get("PAGENAME") ?? "").Length > 25)
                    c.Add("GV-11", d, b, "PAGENAME ארוך מ-25 תווים");
            }
            for (int i = 0; i < had.Count; i++)
                if (cnt[i] > 1) c.Add("GV-11", d, had[i].p, $"{cnt[i]} בלוקי SPPREF במסגרת אחת");

            // Collects the distinct positive SCALE values of the print-frame blocks. Blocks whose
            // SCALE does not parse count as 0 and are dropped.
            var scales = d.Inserts("hadpasa").Select(b => Int(b.Get("SCALE"), out var v) ? v : 0).Where(v => v > 0).Distinct().ToList();
            if (gvul.Count > 0 && scales.Count > 0)
            {
                // The summed area of the boundary polygons is divided by 1000 to give dunam. For
                // example, 120,000 m² gives 120, which falls in the band up to 150 and selects
                // 1:1250.
                var dunam = gvul.Sum(g => Geo.Area(g.p)) / 1000;
                int preferred = dunam <= 20 ? 500 : dunam <= 150 ? 1250 : dunam <= 500 ? 2500 : dunam <= 10000 ? 5000 : 10000;
                if (!scales.Contains(preferred))
                    c.Add("GV-12", d, detail: $"שטח {dunam:0.###} דונם, מומלץ 1:{preferred}, בקובץ 1:{string.Join(", 1:", scales)}");
            }
        }

        /// <summary>
        /// Checks frame polygons against their blocks. print selects the print-frame rule ids;
        /// otherwise every problem is reported as GV-10. The first loop links each block to the
        /// frames containing it. The frame loop checks shape and block count, and the last loops
        /// check the SIZE, SCALE and PAGE attributes.
        /// </summary>
        private static void Frames(Ctx c, Drawing d, List<(Polyline p, List<Pt> r)> frames, string block, bool print)
        {
            var tol = c.Options.PointTolerance;
            var bs = d.Inserts(block).ToList();
            var cnt = new int[frames.Count];
            var withPage = new Dictionary<Insert, int>();
            foreach (var b in bs)
            {
                var inside = Containing(b.At, frames, tol);
                if (inside.Count == 0) c.Add(print ? "GV-05" : "GV-10", d, b, "בלוק " + block + " שאינו בתוך אף מסגרת");
                // A block inside several frames is counted in each, but withPage keeps only the
                // last containing frame for the size check below.
                foreach (var j in inside) { cnt[j]++; withPage[b] = j; }
            }
            for (int i = 0; i < frames.Count; i++)
            {
                var (f, r) = frames[i];
                // Geo.Rectangle is given the point tolerance and 0.01. When it returns null the
                // ring is not a rectangle, which is GV-03.
                var rect = Geo.Rectangle(r, tol, 0.01);
                // A rectangle side counts as rotated when both its X and Y differences exceed 1e-6
                // of its length plus 1e-9. GV-04 is raised if any of the four sides is rotated.
                if (rect == null) c.Add("GV-03", d, f, "שכבה " + f.Layer);
                else if (rect.Select((p, k) => (First: p, Second: rect[(k + 1) % 4]))
                    .Any(s => Math.Abs(s.First.X - s.Second.X) > 1e-6 * Geo.Dist(s.First, s.Second) + 1e-9 &&
                              Math.Abs(s.First.Y - s.Second.Y) > 1e-6 * Geo.Dist(s.First, s.Second) + 1e-9))
                    c.Add("GV-04", d, f, "שכבה " + f.Layer);
                // A print frame with no block gives INT-13 without a detail; an enlargement frame
                // gives GV-10 with a message.
                if (cnt[i] == 0) c.Add(print ? "INT-13" : "GV-10", d, f, print ? null : "מסגרת הגדלה בלי בלוק Hagdala");
                if (cnt[i] > 1) c.Add(print ? "GV-05" : "GV-10", d, f, $"{cnt[i]} בלוקי {block} במסגרת אחת");
            }

            var parsed = new List<(Insert b, int page, int pages)>();
            foreach (var b in bs)
            {
                // SIZE must parse and appear in Sizes, and SCALE must match a catalog frame's
                // scale. Both must be valid before the frame dimensions can be checked.
                bool okSize = Int(b.Get("SIZE"), out var size) && Sizes.Contains(size);
                if (!okSize) c.Add("GV-06", d, b, "SIZE=\"" + b.Get("SIZE") + "\"");
                bool okScale = Int(b.Get("SCALE"), out var scale) && Catalog.Frames.Any(x => x.Scale == scale);
                if (!okScale)
                    c.Add("GV-07", d, b, "SCALE=\"" + b.Get("SCALE") + "\"");
                if (okSize && size == (int)SizeCode.A3) c.Add("GV-09", d, b);
                if (print && okScale && scale < 500) c.Add("GV-13", d, b, $"1:{scale}");

                // Runs only when SIZE and SCALE are valid and the block lies inside a frame. The
                // frame size comes from the rectangle's sides, or from its bounding box when the
                // ring is not a rectangle.
                if (okSize && okScale && withPage.TryGetValue(b, out var j))
                {
                    var s = Catalog.Frames.First(x => x.Scale == scale && x.Size == size);
                    var rect = Geo.Rectangle(frames[j].r, tol, 0.01);
                    var box = Geo.Box.Of(frames[j].r);
                    double w = rect != null ? Geo.Dist(rect[0], rect[1]) : box.MaxX - box.MinX;
                    double h = rect != null ? Geo.Dist(rect[1], rect[2]) : box.MaxY - box.MinY;
                    const double slack = 1.005;
                    // The frame may fit the catalog limits in either orientation, with 0.5% slack.
                    // Against limits of 400×280, a 401×279 frame passes because 401 ≤ 402, while a
                    // 405×279 frame fails.
                    if (!((w <= s.W * slack && h <= s.H * slack) || (w <= s.H * slack && h <= s.W * slack)))
                        c.Add("INT-14", d, frames[j].p, $"מסגרת {w:0.##}×{h:0.##} מ', מקסימום ל-SIZE={size} ב-1:{scale}: {s.W}×{s.H} מ'");
                }
                // Blocks whose PAGE or PAGES does not parse are reported here and left out of the
                // numbering checks below.
                bool pa = Int(b.Get("PAGE"), out var p), ps = Int(b.Get("PAGES"), out var s2);
                if (!pa || !ps) c.Add("GV-08", d, b, "PAGE=\"" + b.Get("PAGE") + "\", PAGES=\"" + b.Get("PAGES") + "\"");
                else parsed.Add((b, p, s2));
            }
            foreach (var (b, page, pages) in parsed)
            {
                if (page < 1 || page > pages) c.Add("GV-08", d, b, $"PAGE={page} מתוך {pages}");
                // Every parsed block must state PAGES equal to the total number of blocks of this
                // name, including blocks whose values failed to parse.
                if (pages != bs.Count) c.Add("GV-08", d, b, $"PAGES={pages}, אבל יש {bs.Count} בלוקי {block}");
            }
            // A repeated PAGE value is reported once per group, at the first block carrying it.
            foreach (var g in parsed.GroupBy(p => p.page).Where(g => g.Count() > 1))
                c.Add("GV-08", d, g.First().b, $"PAGE={g.Key} מופיע {g.Count()} פעמים");
        }

        // ---------- 7. תכנית א' ----------
        private static void Plan(Ctx c, Drawing d)
        {
            // Checks the plan drawing. It matches pcell polygons to cellno blocks and validates
            // the CELLNO and CODE attributes. Cells with a lettered number must lie in an
            // Entity-file pmig polygon. It also checks cell overlaps and, when the boundary file
            // exists, coverage of the boundary and the total areas.
            var tol = c.Options.PointTolerance;
            var cells = c.Polygons(d, "pcell");

            foreach (var b in d.Inserts("cellno").Where(b => Is(b.Layer, "spcellno")))
                c.Add("PL-02", d, b);

            // Each cell needs exactly one cellno block strictly inside it: none gives INT-21 and
            // several give INT-23, both at the cell centroid.
            var cnt = new int[cells.Count];
            foreach (var b in d.Inserts("cellno"))
            {
                var inside = Containing(b.At, cells, tol);
                if (inside.Count == 0) c.Add("PL-01", d, b, "CELLNO=" + b.Get("CELLNO"));
                foreach (var j in inside) cnt[j]++;
            }
            for (int i = 0; i < cells.Count; i++)
            {
                if (cnt[i] == 0) c.Add("INT-21", d, cells[i].p, at: Geo.Centroid(cells[i].r));
                if (cnt[i] > 1) c.Add("INT-23", d, cells[i].p, $"{cnt[i]} בלוקים", at: Geo.Centroid(cells[i].r));
            }

            var sig = new List<(Insert b, string cell)>();
            foreach (var b in d.Inserts("cellno"))
            {
                var cell = b.Get("CELLNO");
                var code = b.Get("CODE");
                if (Empty(cell)) c.Add("INT-26", d, b);
                else
                {
                    // sig collects the blocks with a non-empty CELLNO for the duplicate and letter
                    // checks that follow.
                    sig.Add((b, cell));
                    if (cell.Length > 4) c.Add("PL-03", d, b, "CELLNO=" + cell);
                    if (!CellNo.IsMatch(cell)) c.Add("PL-04", d, b, "CELLNO=" + cell);
                }

                // CODE must be a non-negative integer found in Catalog.LandUse and not marked
                // Legacy; anything else gives PL-06.
                if (Empty(code)) c.Add("INT-27", d, b, "CELLNO=" + cell + ": CODE ריק");
                else if (!Int(code, out var cd) || !Catalog.LandUse.TryGetValue(cd, out var use)) c.Add("PL-06", d, b, "CODE=" + code);
                else if (use.Legacy)
                    c.Add("PL-06", d, b, "CODE=" + code + " (" + use.Name + ") - קוד ישן או מבוטל, לא בטבלת 2026");
                else
                {
                    // CODE 999 additionally requires CELLNO to be an integer from 990 to 999.
                    if (cd == 999 && (!Int(cell, out var cell999) || cell999 is < 990 or > 999)) c.Add("PL-07", d, b, "CELLNO=" + cell);
                    if (cd is 994 or 995 or 950) c.Add("PL-08", d, b, $"CODE={cd} ({use.Name})");
                    if (cd is 145 or 835 or 861) c.Add("PL-09", d, b, $"CODE={cd} ({use.Name})");
                }
            }

            // Duplicates are compared after trimming and without regard to case. The first block
            // of each group is not reported; every later one is.
            foreach (var g in sig.GroupBy(x => x.cell.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (var x in g.Skip(1))
                    c.Add("INT-15", d, x.b, "CELLNO=" + g.Key);

            var m = sig.Select(x => (x.b, n: CellNo.Match(x.cell))).Where(t => t.n.Success).ToList();
            // Groups the valid cell numbers by their numeric part. A number used both bare and
            // with a letter, such as "12" and "12A", is reported at the first lettered block.
            foreach (var g in m.GroupBy(x => x.n.Groups[1].Value))
            {
                if (g.Any(x => x.n.Groups[2].Value == "") && g.Any(x => x.n.Groups[2].Value != ""))
                    c.Add("PL-04", d, g.First(x => x.n.Groups[2].Value != "").b,
                        "גם " + g.Key + " וגם " + g.Key + " עם אות");
            }

            var named = m.Where(x => x.n.Groups[2].Value != "").ToList();
            // The pmig check runs only if a lettered cell exists and an Entity drawing is present.
            // It does not go through Need, so a missing Entity file raises no XF-01 here.
            var mig = named.Count == 0 || c.Submission[FileKind.Entity] == null ? null : c.Polygons(c.Submission[FileKind.Entity]!, "pmig");
            if (mig != null)
                foreach (var (b, n) in named)
                    if (Containing(b.At, mig, tol).Count == 0) c.Add("PL-05", d, b, "CELLNO=" + n.Value);

            // Passes TOP-02 as the island rule, so a cell wholly inside another cell is reported
            // as TOP-02 instead of INT-24.
            Overlaps(c, "INT-24", d, cells, "TOP-02");

            if (!c.Need(d, FileKind.Gvul, "כיסוי הקו הכחול בתאי שטח (INT-16/17/20, TOP-01)")) return;
            var gvul = c.Polygons(c.Submission[FileKind.Gvul]!, "pgvul1");
            if (gvul.Count == 0) return;
            // Each cell's area outside the boundary union gives INT-20. Boundary area covered by
            // no cell gives TOP-01.
            var u = GvulUnion(c);
            foreach (var (p, r) in cells)
                Pieces(c, "INT-20", d, p, Clipper2Lib.ClipType.Difference, Topo.Paths(new[] { r }), u, "חלק מחוץ לקו הכחול");
            Pieces(c, "TOP-01", d, null, Clipper2Lib.ClipType.Difference,
                u, Topo.Union(cells.Select(x => x.r)), "רווח");

            // The area sums are compared in both directions against SumTolerance. Cells summing
            // above the boundary give INT-16, and cells summing below it give INT-17.
            double sumCell = cells.Sum(x => Geo.Area(x.p)), sumGV = gvul.Sum(x => Geo.Area(x.p));
            if (sumCell - sumGV > c.Options.SumTolerance)
                c.Add("INT-16", d, detail: $"תאים {sumCell:0.###} מ\"ר, תכנית {sumGV:0.###} מ\"ר, הפרש {sumCell - sumGV:0.####}");
            if (sumGV - sumCell > c.Options.SumTolerance)
                c.Add("INT-17", d, detail: $"תאים {sumCell:0.###} מ\"ר, תכנית {sumGV:0.###} מ\"ר, הפרש {sumGV - sumCell:0.####}");
        }

        // ---------- 6. קובץ ישות ----------
        private static void EntityFile(Ctx c, Drawing d)
        {
            // Checks the entity drawing: rozeta dimension attributes, required number tags and the
            // PARAMS block. It also reports line-layer polylines that lie entirely along pcell
            // boundaries in the plan drawing.
            foreach (var b in d.Inserts("rozeta"))
                foreach (var tag in new[] { "WIDTH", "KBR", "KBL" })
                {
                    var v = b.Get(tag);
                    if (Empty(v)) continue;
                    // A zero value is only a warning. Any other non-empty value must be a number
                    // or a range of two numbers, such as "3-5" or "2.5 - 4".
                    if (Regex.IsMatch(v, @"^0+(\.0*)?$"))
                        c.Add("EN-01", d, b, tag + "=0 (שדה ריק נשאר ריק; הדוגמה בטבלה הרשמית עצמה כותבת 0)", sev: Severity.Warning);
                    else if (!Regex.IsMatch(v, @"^\d+(\.\d+)?(\s*-\s*\d+(\.\d+)?)?$"))
                        c.Add("EN-01", d, b, tag + "=\"" + v + "\"");
                }
            foreach (var pair in Numbered)
            {
                var parts = pair.Split(':');
                string block = parts[0], tag = parts[1];
                foreach (var b in d.Inserts(block))
                    if (Empty(b.Get(tag))) c.Add("EN-02", d, b, block + "." + tag + " ריק");
            }
            Params(c, d);

            // Only polylines on Entity layers whose catalog kind is Line are checked. When there
            // are none, Need is not called and no XF-01 is raised.
            var lines = d.Entities.OfType<Polyline>().Where(p => Catalog.Layer(FileKind.Entity, p.Layer)?.Kind == LayerKind.Line).ToList();
            if (lines.Count == 0 || !c.Need(d, FileKind.Plan, "קו ישות על גבול תא (EN-03)")) return;
            var cells = c.Polygons(c.Submission[FileKind.Plan]!, "pcell");
            var boxes = cells.Select(x => Geo.Box.Of(x.r)).ToList();
            foreach (var p in lines)
            {
                var r = Geo.Flatten(p, c.Options.ArcChordTolerance, Geo.IsClosed(p, c.Options.PointTolerance));
                if (r.Count < 2) continue;
                // Samples every vertex and every segment midpoint, so a line that leaves the cell
                // boundary between its vertices is less likely to pass.
                var sample = new List<Pt>(r);
                for (int i = 0; i + 1 < r.Count; i++) sample.Add(new Pt((r[i].X + r[i + 1].X) / 2, (r[i].Y + r[i + 1].Y) / 2));
                var b = Geo.Box.Of(r);
                // Only cells whose bounding box overlaps the line's box within 1e-3 are searched.
                // Each sample may lie near a different cell. When every sample is within 0.5e-3 of
                // some cell ring, the line is taken as running along cell edges.
                if (sample.All(s => cells.Where((x, k) => boxes[k].Overlaps(b, 1e-3)).Any(x => Geo.DistToRing(s, x.r) < 0.5e-3)))
                    c.Add("EN-03", d, p, "שכבה " + p.Layer);
            }
        }

        /// <summary>
        /// Shared by the entity and survey passes. More than one PARAMS insert is reported once, at
        /// the second insert. Each insert must sit on layer PARAMS, and the DIRECTION, SIZEING and
        /// LAYER_SIZING values are checked for form.
        /// </summary>
        private static void Params(Ctx c, Drawing d)
        {
            var all = d.Inserts("PARAMS").ToList();
            if (all.Count > 1) c.Add("EN-04", d, all[1], $"{all.Count} בלוקי PARAMS");
            foreach (var b in all)
            {
                if (!Is(b.Layer, "PARAMS")) c.Add("EN-04", d, b, "בשכבה " + b.Layer);
                var dir = b.Get("DIRECTION");
                // DIRECTION is compared without regard to case, so "r" and "m" are accepted.
                if (!Empty(dir) && dir.ToUpperInvariant() is not ("R" or "M")) c.Add("EN-04", d, b, "DIRECTION=\"" + dir + "\"");
                // Reads SIZEING first and falls back to SIZING only when the first lookup gives
                // null.
                var sz = b.Get("SIZEING") ?? b.Get("SIZING");
                if (!Empty(sz) && !double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    c.Add("EN-04", d, b, "SIZEING=\"" + sz + "\"");
                var ls = b.Get("LAYER_SIZING");
                // Expects pairs of a name and a number, with pairs separated by "|", such as
                // "walls, 1.5|roads,2". A name may not contain a comma or a bar.
                if (!Empty(ls) && !Regex.IsMatch(ls, @"^\s*[^,|]+,\s*\d+(\.\d+)?\s*(\|\s*[^,|]+,\s*\d+(\.\d+)?\s*)*$"))
                    c.Add("EN-04", d, b, "LAYER_SIZING=\"" + ls + "\"");
            }
        }

        // ---------- 2. קובץ מדידות ----------
        private static void Survey(Ctx c, Drawing d)
        {
            // Checks the survey drawing. Each layer is reported at most once, at its first entity.
            // It then checks the M1210 attributes and the presence of an M1211 block, runs Params,
            // and checks that the survey extent covers the boundary plus a 30-unit margin.
            foreach (var g in d.Entities.GroupBy(e => e.Layer, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase))
            {
                var layer = g.Key; var spec = Catalog.Layer(FileKind.Survey, layer);
                if (Is(layer, "0") || Is(layer, "Defpoints")) continue;
                // Order matters: Cadastral is tested first, so "M1603" gives SV-01 even though it
                // starts with "M".
                if (Cadastral.IsMatch(layer))
                    c.Add("SV-01", d, g.Value, "שכבה " + layer);
                else if (!layer.StartsWith("M", StringComparison.OrdinalIgnoreCase) && spec == null)
                    c.Add("CNV-11", d, g.Value, "שכבה " + layer);
                else if (spec?.Status == "ignore")
                    c.Add("SV-02", d, g.Value, "שכבה " + layer);
            }

            // HEB1210 blocks count towards having any blocks only in converted drawings. The
            // attribute checks below apply to M1210 blocks alone.
            var blocks = d.Inserts("M1210").Concat(d.IsConverted ? d.Inserts("HEB1210") : Enumerable.Empty<Insert>()).ToList();
            if (blocks.Count == 0) c.Add("INT-25", d);
            foreach (var b in blocks.Where(b => Is(b.Name, "M1210")))
            {
                foreach (var t in new[] { "PLAN_NUM", "ACCURACY", "DATE", "SURVEYOR", "LICENSE" })
                    if (Empty(b.Get(t))) c.Add("INT-28", d, b, "M1210." + t + " ריק");
                var acc = b.Get("ACCURACY");
                if (!Empty(acc) && acc != "1" && acc != "2" && acc != "3")
                    c.Add("SV-03", d, b, "ACCURACY=" + acc);
                var date = b.Get("DATE");
                if (!Empty(date))
                {
                    // A date that parses is compared with Options.Today minus one year, so a
                    // survey older than a year is reported.
                    if (!DateTime.TryParseExact(date, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        c.Add("SV-04", d, b, "התאריך \"" + date + "\" לא מתפרש");
                    else if (dt < c.Options.Today.AddYears(-1))
                        c.Add("SV-04", d, b, $"תאריך המדידה {dt:dd/MM/yyyy}");
                }
            }
            if (!d.OnLayer("M1211").OfType<Insert>().Any())
                c.Add("SV-05", d);
            Params(c, d);

            if (!c.Need(d, FileKind.Gvul, "כיסוי המדידה סביב הקו הכחול (SV-06)")) return;
            var gvul = c.Polygons(c.Submission[FileKind.Gvul]!, "pgvul1");
            if (gvul.Count == 0) return;
            var gb = Geo.Box.Of(gvul.SelectMany(g => g.r));
            var frame = new Geo.Box { MinX = gb.MinX - 30, MinY = gb.MinY - 30, MaxX = gb.MaxX + 30, MaxY = gb.MaxY + 30 };
            // The survey box covers the points of entities on every layer not marked "ignore",
            // including layers missing from the catalog. An empty box is always reported.
            var box = Geo.Box.Of(d.Entities.Where(e => Catalog.Layer(FileKind.Survey, e.Layer)?.Status != "ignore").SelectMany(e => e.Points));
            // The boundary's bounding box is grown by 30 on each side and must lie inside the
            // survey box.
            if (box.Empty || !box.Contains(frame))
                c.Add("SV-06", d, detail: "תיבת המדידה קטנה מתיבת הקו הכחול + 30 מ'");
        }

        // ---------- 4. קובץ חלקות ----------
        internal static string Suffix(string? s) => EmptyOrZero(s) ? "" : s!.Trim();

        /// <summary>
        /// Checks the parcel drawing. It matches gush polygons on layer 1601 and parcel polygons on
        /// 1602 to blocks 1601 and 1603, and validates their attributes and key uniqueness. A
        /// parcel block's gush must agree with the enclosing gush block. It then checks overlaps,
        /// gaps and containment, and coverage of the boundary.
        /// </summary>
        private static void Parcel(Ctx c, Drawing d)
        {
            var tol = c.Options.PointTolerance;
            var gushim = c.Polygons(d, "1601");
            var chalakot = c.Polygons(d, "1602");
            var gushBlocks = d.Inserts("1601").ToList();
            var parcelBlocks = d.Inserts("1603").ToList();

            if (d.OnLayer("1620").Any()) c.Add("PC-12", d, d.OnLayer("1620").First());
            // Gush polygons use PC-01 for every case. Parcels use INT-22 for a polygon without a
            // block and PC-02 for several blocks or a block outside every polygon.
            OneToOne(c, d, gushim, gushBlocks, "PC-01", "PC-01", "PC-01", "גוש");
            OneToOne(c, d, chalakot, parcelBlocks, "INT-22", "PC-02", "PC-02", "חלקה");

            var lots = new List<(Insert b, string gush)>();
            var parcels = new List<(Insert b, string parcel)>();
            foreach (var e in gushBlocks)
            {
                var t = e.Get("LOT_NUM");
                var st = e.Get("STATUS");
                if (Empty(t)) c.Add("INT-28", d, e, "1601.LOT_NUM ריק");
                else if (!Int(t, out var n) || n <= 0) c.Add("PC-05", d, e, "LOT_NUM=\"" + t + "\"");
                if (Empty(st)) c.Add("INT-28", d, e, "1601.STATUS ריק");
                else if (st != "6" && st != "20") c.Add("PC-06", d, e, "STATUS=" + st);
                if (!EmptyOrZero(e.Get("LEGAL_AREA"))) c.Add("PC-07", d, e, "LEGAL_AREA=" + e.Get("LEGAL_AREA"));
                Analytic(c, d, e);
                // Suffix turns an empty or zero suffix into "". SLASH must be present exactly when
                // the suffix is non-empty, and when present it must be "/".
                var slash = e.Get("SLASH"); var g = Suffix(e.Get("GUSH_SUFFI"));
                if (Empty(slash) != (g == "") || !Empty(slash) && slash != "/") c.Add("PC-11", d, e, "SLASH=\"" + slash + "\", GUSH_SUFFI=\"" + e.Get("GUSH_SUFFI") + "\"");
                // The gush key is "lot/suffix", for example "123/" with no suffix or "123/2".
                // Parcel blocks build the same key so the two can be compared.
                if (!Empty(t)) lots.Add((e, t.Trim() + "/" + Suffix(e.Get("GUSH_SUFFI"))));
            }
            foreach (var g in lots.GroupBy(x => x.gush).Where(g => g.Count() > 1))
                foreach (var x in g.Skip(1))
                    c.Add("PC-04", d, x.b, "גוש " + g.Key.TrimEnd('/'));

            foreach (var e in parcelBlocks)
            {
                var t = e.Get("PARCEL_NUM");
                var gush = e.Get("LOT_NUM");
                if (Empty(t)) c.Add("INT-27", d, e, "1603.PARCEL_NUM ריק");
                else if (!Int(t, out var n) || n <= 0) c.Add("PC-05", d, e, "PARCEL_NUM=\"" + t + "\"");
                if (Empty(gush)) c.Add("INT-27", d, e, "1603.LOT_NUM ריק");
                else if (!Int(gush, out var n2) || n2 <= 0) c.Add("PC-05", d, e, "LOT_NUM=\"" + gush + "\"");
                Analytic(c, d, e);
                // The parcel key adds "#" and the parcel number to the gush key, so equal parcel
                // numbers in different gushim do not collide.
                string g = (gush ?? "").Trim() + "/" + Suffix(e.Get("GUSH_SUFFI"));
                if (!Empty(t))
                    parcels.Add((e, g + "#" + t.Trim()));
                // Finds the gush polygons strictly containing the parcel block, then takes the
                // first gush block lying inside any of them. PC-09 compares the keys of the two
                // blocks rather than raw LOT_NUM values.
                var inGush = gushim.Where(x => Geo.PointInRing(e.At, x.r, tol) == 1).Select(x => x.r).ToList();
                var gb = gushBlocks.FirstOrDefault(x => inGush.Any(r => Geo.PointInRing(x.At, r, tol) == 1));
                if (gb != null && !Empty(gush) && (gb.Get("LOT_NUM") ?? "").Trim() + "/" + Suffix(gb.Get("GUSH_SUFFI")) != g)
                    c.Add("PC-09", d, e, "בחלקה " + gush + ", בגוש " + gb.Get("LOT_NUM"));

                // For parcel numbers 9990 to 9999, the enclosing gush block must have STATUS "20".
                // Any number other than 9999 also gets a warning.
                if (Int(t, out var p) && p is >= 9990 and <= 9999)
                {
                    if (gb != null && gb.Get("STATUS") != "20") c.Add("PC-08", d, e, $"חלקה {p} בגוש עם STATUS={gb.Get("STATUS")}");
                    if (p != 9999) c.Add("PC-08", d, e, $"חלקה {p}: הנחיות המודדים מתירות רק 9999", sev: Severity.Warning);
                }
            }
            // For the message, "#" is replaced with the parcel label and an empty suffix's "/,"
            // collapses to ",". The key "123/#45" thus reads as gush 123 followed by parcel 45.
            foreach (var x in parcels.GroupBy(x => x.parcel).Where(g => g.Count() > 1))
                foreach (var y in x.Skip(1))
                    c.Add("PC-03", d, y.b, x.Key.Replace("#", ", חלקה ").Replace("/,", ","));

            Overlaps(c, "TOP-03", d, chalakot);
            Overlaps(c, "TOP-04", d, gushim);

            // Gaps are reported separately for parcels and for gushim, both under TOP-06.
            Holes(c, "TOP-06", d, chalakot, "רווח בין חלקות");
            Holes(c, "TOP-06", d, gushim, "רווח בין גושים");
            var guAll = Topo.Union(gushim.Select(g => g.r));
            // Parcel area outside the gush union is checked only when some gush polygon exists.
            if (gushim.Count > 0)
                foreach (var ch in chalakot)
                    Pieces(c, "TOP-05", d, ch.p, Clipper2Lib.ClipType.Difference,
                        Topo.Paths(new[] { ch.r }), guAll, "חלק מחוץ לגושים");

            // Boundary area not covered by the parcel union gives INT-06, and boundary area not
            // covered by the gush union gives TOP-07.
            if (!c.Need(d, FileKind.Gvul, "כיסוי הקו הכחול בגושים ובחלקות (INT-06, TOP-07)")) return;
            if (c.Polygons(c.Submission[FileKind.Gvul]!, "pgvul1").Count == 0) return;
            var cu = GvulUnion(c);
            Pieces(c, "INT-06", d, null, Clipper2Lib.ClipType.Difference,
                cu, Topo.Union(chalakot.Select(p => p.r)), "שטח בלי חלקות");
            Pieces(c, "TOP-07", d, null, Clipper2Lib.ClipType.Difference, cu, guAll, "שטח בלי גושים");
        }

        private static void Analytic(Ctx c, Drawing d, Insert e)
        {
            var v = e.Get("ANALYTIC");
            // ANALYTIC must be empty, "0" or "1".
            if (!Empty(v) && v != "0" && v != "1") c.Add("PC-10", d, e, "ANALYTIC=" + v);
        }

        /// <summary>
        /// Counts the blocks strictly inside each polygon. It reports blocks outside every polygon
        /// under orphan, and polygons with no block or several blocks under none and many, placing
        /// those at the centroid.
        /// </summary>
        private static void OneToOne(Ctx c, Drawing d, List<(Polyline p, List<Pt> r)> polys, List<Insert> blocks, string none, string many, string orphan, string what)
        {
            var cnt = new int[polys.Count];
            foreach (var b in blocks)
            {
                var inside = Containing(b.At, polys, c.Options.PointTolerance);
                if (inside.Count == 0) c.Add(orphan, d, b, "בלוק " + b.Name + " שאינו בתוך אף " + what);
                foreach (var j in inside) cnt[j]++;
            }
            for (int i = 0; i < polys.Count; i++)
            {
                if (cnt[i] == 0) c.Add(none, d, polys[i].p, what + " בלי בלוק", at: Geo.Centroid(polys[i].r));
                if (cnt[i] > 1) c.Add(many, d, polys[i].p, $"{what} עם {cnt[i]} בלוקים", at: Geo.Centroid(polys[i].r));
            }
        }

        /// <summary>
        /// Holds the state shared by one validation run. Findings are appended in call order, and
        /// closed polygons are cached per drawing and layer so that repeated cross-file lookups
        /// flatten each layer only once.
        /// </summary>
        internal sealed class Ctx
        {
            public readonly Submission Submission;
            public readonly ValidationOptions Options;
            public readonly List<Finding> Findings = new List<Finding>();
            /// <summary>
            /// Keyed by drawing and layer name as passed in. The cached lists are returned to every
            /// caller as they are.
            /// </summary>
            private readonly Dictionary<(Drawing d, string layer), List<(Polyline p, List<Pt> r)>> polys =
                new Dictionary<(Drawing, string), List<(Polyline, List<Pt>)>>();

            public Ctx(Submission s, ValidationOptions o) { Submission = s; Options = o; }

            public void Add(string rule, Drawing? d, Entity? e = null, string? detail = null,
                Pt? at = null, Severity? sev = null, List<Pt>? shape = null)
            {
                // The rule id must exist in Catalog.RuleById; the rule supplies the title and the
                // default severity.
                var r = Catalog.RuleById[rule];
                // The location is the explicit point if one is given, otherwise the entity's first
                // point, otherwise none.
                var p = at ?? (e != null && e.Points.Count > 0 ? e.Points[0] : default(Pt?));
                Findings.Add(new Finding
                {
                    RuleId = r.Id, Severity = sev ?? r.Severity,
                    File = d?.FileName ?? "", Handle = e?.Handle ?? "",
                    X = p?.X, Y = p?.Y,
                    Message = string.IsNullOrEmpty(detail) ? r.Title : r.Title + ". " + detail,
                    Shape = shape
                });
            }

            /// <summary>
            /// Keeps only polylines that close within the point tolerance and flatten to at least
            /// three points. Open polylines are dropped here, and PolylineChecks reports them on
            /// polygon layers.
            /// </summary>
            public List<(Polyline p, List<Pt> r)> Polygons(Drawing d, string layer)
            {
                if (!polys.TryGetValue((d, layer), out var r))
                    polys[(d, layer)] = r = d.PolylinesOn(layer)
                        .Where(p => Geo.IsClosed(p, Options.PointTolerance))
                        .Select(p => (p, Geo.Flatten(p, Options.ArcChordTolerance, true)))
                        .Where(x => x.Item2.Count >= 3).ToList();
                return r;
            }

            /// <summary>
            /// Returns true when the other kind of file is present. Otherwise it records XF-01
            /// naming the dependent check and the missing kind, and callers return at once.
            /// </summary>
            public bool Need(Drawing d, FileKind other, string what)
            {
                if (Submission[other] != null) return true;
                Add("XF-01", d, null, what + ": חסר קובץ " + other.ToString().ToLowerInvariant());
                return false;
            }
        }
    }
}
