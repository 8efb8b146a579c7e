/*
 * Checks a drawing submission given as a folder or a .zip. It records rule findings and loads the
 * .dxf beside each role file into a Submission. It also supplies the helpers around that: ACI
 * colours for land-use symbols, a map scale by area, a grid of map frames over rings, splitting
 * one drawing into per-role files, and cell numbering. Load reads only the first six bytes of each
 * .dwg and judges by names, while drawing content comes from DxfReader. Files.FileName builds
 * names of the form NameRx accepts, so split files written under those names pass the naming
 * check.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrinia.Core;

/// <summary>
/// The submission package: loading a folder or a .zip and checking it. Five roles by name
/// (gvul/plan/entity/survey/parcel), .dwg whose head says AC1015 or AC1018 (else the wrong version),
/// and a .dxf beside each .dwg that is read for its role.
/// </summary>
public static class Package {
    /// <summary>
    /// A name must be a role, an underscore and at least one letter, digit, underscore or hyphen,
    /// ending in .dwg, ignoring case; "plan_12-3.dwg" matches, "plan.dwg" does not.
    /// </summary>
    public static readonly Regex NameRx = new(@"^(gvul|plan|entity|survey|parcel)_[A-Za-z0-9_\-]+\.dwg$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only the prefix is matched here, with no underscore needed, so a name failing NameRx such as
    /// "planA.dwg" still gets a role.
    /// </summary>
    private static readonly Regex KindRx = new(@"^(gvul|plan|entity|survey|parcel)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Used only for the CNV-05 message; a code not listed shows as "?".
    /// </summary>
    private static readonly Dictionary<string, string> VersionNames = new()
    {
        ["AC1009"] = "R11/12", ["AC1012"] = "R13", ["AC1014"] = "R14", ["AC1015"] = "2000",
        ["AC1018"] = "2004-2006", ["AC1021"] = "2007-2009", ["AC1024"] = "2010-2012",
        ["AC1027"] = "2013-2017", ["AC1032"] = "2018+",
    };

    /// <summary>Which role a file name belongs to, by its prefix.</summary>
    public static FileKind? KindOf(string fileName)
    {
        // Enum.Parse ignoring case turns e.g. "GVUL" into FileKind.Gvul, which needs an enum
        // member for each prefix in KindRx.
        var m = KindRx.Match(Path.GetFileName(fileName));
        return m.Success ? (FileKind)System.Enum.Parse(typeof(FileKind), m.Value, true) : null;
    }

    /// <summary>The AutoCAD version code from the head of a DWG, or null if this is not one at all.</summary>
    public static string? DwgVersion(byte[] head)
    {
        // Null or fewer than six bytes means not a DWG.
        if (head is not { Length: >= 6 }) return null;
        var v = Encoding.ASCII.GetString(head, 0, 6);
        // The bytes must read "AC" plus four digits; a zero-filled head from a short or empty file
        // fails and gives null.
        return Regex.IsMatch(v, @"^AC[0-9]{4}$") ? v : null;
    }

    /// <summary>Load and check a folder or a .zip of a full submission.</summary>
    public static Submission Load(string path, List<Finding> findings)
    {
        // Every finding goes through here: title and default severity come from the catalog entry
        // for the rule id, which must exist, the detail follows after ". ", and sev overrides the
        // catalog severity.
        void Add(string rule, string file, string? detail = null, Severity? sev = null)
        {
            var info = Catalog.RuleById[rule];
            findings.Add(new Finding
            {
                RuleId = rule, Severity = sev ?? info.Severity,
                File = file ?? Path.GetFileName(path.TrimEnd('\\', '/')),
                Message = detail == null ? info.Title : info.Title + ". " + detail,
            });
        }

        var outp = new Submission();
        // Folder or zip name without trailing separators, used as the file of package-wide
        // findings.
        var label = Path.GetFileName(path.TrimEnd('\\', '/'));

        // 1) get the DWG heads into memory
        var entries = new List<(string Name, byte[]? Head)>();   // head null = could not be read
        // Where .dxf companions are looked for: the zip's own folder for a zip, the folder itself
        // otherwise.
        string dir;
        bool fromDxf;
        if (File.Exists(path) && path.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase))
        {
            dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            if (!Regex.IsMatch(label, @"^[A-Za-z0-9_.\-]+\.zip$"))
                Add("ZIP-01", label, label);
            try
            {
                // Reads the whole archive as raw bytes and only records ZIP-04; loading continues.
                if (Encrypted(File.ReadAllBytes(path))) Add("ZIP-04", label);
                using var zip = ZipFile.OpenRead(path);
                // Folder entries are dropped, while any separator in an entry name counts as
                // nesting for CNV-01.
                var sub = zip.Entries.Where(e => !e.FullName.EndsWith("/") && !e.FullName.EndsWith("\\")).ToList();
                if (zip.Entries.Any(e => e.FullName.Contains("/") || e.FullName.Contains("\\")))
                    Add("CNV-01", label);
                if (sub.Count == 0) Add("CNV-17", label);
                foreach (var e in sub)
                {
                    // Bare entry name, so the .dxf is later looked up beside the zip under it, not
                    // inside the archive.
                    var name = e.Name;
                    if (!name.EndsWith(".dwg", System.StringComparison.OrdinalIgnoreCase))
                    {
                        Add("ZIP-02", name, name);
                        continue;
                    }
                    // The loop keeps reading because a stream may return fewer bytes than asked; a
                    // shorter entry leaves zeros, which DwgVersion rejects.
                    var head = new byte[6];
                    try
                    {
                        using var s = e.Open();
                        int o = 0, n;
                        while (o < 6 && (n = s.Read(head, o, 6 - o)) > 0) o += n;
                    }
                    catch (InvalidDataException) { head = null; }
                    // A null head from an unreadable entry becomes CNV-03 in the next stage.
                    entries.Add((name, head));
                }
            }
            catch (InvalidDataException ex)
            {
                // A damaged archive ends the load with an empty submission; findings already
                // recorded stay.
                Add("CNV-16", label, ex.Message);
                return outp;
            }
        }
        else if (Directory.Exists(path))
        {
            dir = path;
            // Only top-level .dwg files are scanned, and only their first six bytes are read.
            foreach (var f in Directory.GetFiles(path, "*.dwg"))
            {
                var head = new byte[6];
                using (var fs = File.OpenRead(f)) fs.Read(head, 0, 6);
                entries.Add((Path.GetFileName(f), head));
            }
            // No .dwg at all: the .dxf set is checked as is.
            if (entries.Count == 0)
                foreach (var f in Directory.GetFiles(path, "*.dxf"))
                    entries.Add((Path.ChangeExtension(Path.GetFileName(f), ".dwg"), null));
        }
        else
        {
            // Anything else is an error for the caller, not a finding.
            throw new FileNotFoundException("Not a folder or a .zip", path);
        }
        // True only for a folder with no .dwg; for a zip the path is a file, so false.
        fromDxf = Directory.Exists(path) && !Directory.GetFiles(path, "*.dwg").Any();

        // 2) the names, the heads, and which role each one is (one file per role)
        var seen = new Dictionary<FileKind, string>();   // role -> file name it was seen under
        foreach (var (name, head) in entries)
        {
            // In .dxf-only mode the stored .dwg names go back to .dxf names, so findings name
            // files that exist.
            var dxfName = fromDxf ? Path.ChangeExtension(name, ".dxf") : name;
            if (!NameRx.IsMatch(name))
                Add("CNV-02", dxfName, dxfName);

            if (!fromDxf)
            {
                // AC1015 and AC1018 pass; "AC1024" gives CNV-05 with "AC1024 = AutoCAD 2010-2012";
                // a null version gives CNV-03.
                var ver = DwgVersion(head!);
                if (ver == null) Add("CNV-03", name);
                else if (ver != "AC1015" && ver != "AC1018")
                    Add("CNV-05", name, $"{ver} = AutoCAD {(VersionNames.TryGetValue(ver, out var v) ? v : "?")}");
            }
            // Any stem ending in "_fix", e.g. "plan_12_fix.dwg", gets ZIP-06.
            if (Path.GetFileNameWithoutExtension(name).EndsWith("_fix", System.StringComparison.OrdinalIgnoreCase))
                Add("ZIP-06", dxfName);

            var kind = KindOf(name);
            // Files with no role prefix get only the name findings above and are not read.
            if (kind == null) continue;
            // A second file of a role already seen gets ZIP-03 naming both files and is not read;
            // the first one stays.
            if (seen.ContainsKey(kind.Value))
            {
                Add("ZIP-03", dxfName, $"{seen[kind.Value]}, {dxfName}");
                continue;
            }
            seen[kind.Value] = dxfName;
            // The .dxf must sit in dir under the same stem; a missing file or an
            // InvalidDataException or IOException while reading gives XF-02, the latter with the
            // message.
            var dxfPath = Path.Combine(dir, Path.ChangeExtension(name, ".dxf"));
            if (!File.Exists(dxfPath)) Add("XF-02", name);
            else
                try { outp.Add(DxfReader.Read(dxfPath, kind.Value)); }
                catch (System.Exception ex) when (ex is InvalidDataException or IOException)
                { Add("XF-02", name, $"קריאת {Path.GetFileName(dxfPath)} נכשלה: {ex.Message}"); }
        }
        // the two required roles are gvul and plan
        if (entries.Count > 0 && ((!seen.ContainsKey(FileKind.Gvul)) || (!seen.ContainsKey(FileKind.Plan))))
            Add("ZIP-05", label, "חסר: " + string.Join(", ",
                new[] { FileKind.Gvul, FileKind.Plan }.Where(k => !seen.ContainsKey(k)).Select(k => k.ToString().ToLowerInvariant())));
        // ZIP-05 was raised above only for a non-empty package lacking gvul or plan; with only an
        // entity file its detail lists "gvul, plan". The Submission holds only roles whose .dxf
        // was read.
        return outp;
    }

    /// <summary>Is any member of this zip encrypted (the general-purpose flag bit 0 of a central-directory header)?</summary>
    public static bool Encrypted(byte[] zip)
    {
        // Scans backward for the end-of-central-directory record, 22 bytes plus a comment of up to
        // 65,535 bytes, so it starts within the last 65,557; under 22 bytes the loop never runs
        // and the result is false.
        for (int i = zip.Length - 22; i >= System.Math.Max(0, zip.Length - 65557); i--)
        {
            if (System.BitConverter.ToUInt32(zip, i) != 0x06054B50) continue;                      // end of central directory
            // Offset 10 holds the total entry count, offset 16 the start of the central directory.
            int count = System.BitConverter.ToUInt16(zip, i + 10);
            long p = System.BitConverter.ToUInt32(zip, i + 16);
            // A header is read only while its fixed 46 bytes fit in the file.
            for (int n = 0; n < count && p + 46 <= zip.Length; n++)
            {
                // A wrong header signature ends the scan as not encrypted.
                if (System.BitConverter.ToUInt32(zip, (int)p) != 0x02014B50) return false;
                if ((System.BitConverter.ToUInt16(zip, (int)p + 8) & 1) != 0) return true;
                // The next header follows the fixed part plus the name, extra and comment lengths
                // stored at offsets 28, 30 and 32.
                p += 46 + System.BitConverter.ToUInt16(zip, (int)p + 28) + System.BitConverter.ToUInt16(zip, (int)p + 30) + System.BitConverter.ToUInt16(zip, (int)p + 32);
            }
            return false;
        }
        return false;
    }

    /// <summary>The submission as a zip of bare file names.</summary>
    public static void Zip(IEnumerable<string> files, string zipPath)
    {
        // An existing file is replaced; entries take bare file names, so folders are flattened.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var z = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var f in files)
            z.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
    }
}

public sealed class SymLayer
{
    /// <summary>
    /// Color uses Rgb when it is zero or more, else converts Aci.
    /// </summary>
    public int Aci, Rgb;                 // rgb < 0 = use aci
    public bool Solid;
    public double[] Angles;
    public double Spacing;
    public SymLayer(int aci, int rgb, bool solid, double[] angles, double spacing)
        => (Aci, Rgb, Solid, Angles, Spacing) = (aci, rgb, solid, angles, spacing);
    public int Color => Rgb >= 0 ? Rgb : AciColor.ToRgb(Aci);
}

public sealed class LandUseSymbol
{
    public int Code;
    public string Section;
    public bool Temp;
    public SymLayer[] Layers;
    public LandUseSymbol(int code, string section, bool temp, SymLayer[] layers)
        => (Code, Section, Temp, Layers) = (code, section, temp, layers);
    /// <summary>
    /// Without layers the fill is a solid ACI 253, which the table makes grey 130, 0x828282.
    /// </summary>
    public SymLayer Fill => Layers.Length > 0 ? Layers[0] : new SymLayer(253, -1, true, new double[0], 0);
    /// <summary>
    /// An unknown code gives an empty name.
    /// </summary>
    public string Name => Catalog.LandUse.TryGetValue(Code, out var l) ? l.Name : "";
}

/// <summary>The AutoCAD colour index as RGB.</summary>
public static class AciColor
{
    private static readonly int[] Table = Build();
    private static int[] Build()
    {
        var t = new int[256];
        // Indices 1 to 9 are fixed colours; index 0 is never returned by ToRgb.
        t[0] = 0; t[1] = 0xFF0000; t[2] = 0xFFFF00; t[3] = 0x00FF00; t[4] = 0x00FFFF;
        t[5] = 0x0000FF; t[6] = 0xFF00FF; t[7] = 0xFFFFFF; t[8] = 0x808080; t[9] = 0xC0C0C0;
        double[] sat = { 1.0, 0.65, 0.50, 0.30, 0.15 };
        // For 10 to 249 the tens give hue in 15-degree steps (10-19 hue 0, 240-249 hue 345), the
        // units pair picks brightness from sat, and odd units mix halfway to white.
        for (int i = 10; i < 250; i++)
        {
            double hueDeg = ((i / 10) - 1) * 15;
            double v = sat[(i % 10) / 2];
            bool light = i % 2 == 1;
            Hue(hueDeg, out double r, out double g, out double b);
            if (light) { r = (r + 1) / 2; g = (g + 1) / 2; b = (b + 1) / 2; }
            // Example i = 21: hue 15 gives 1, 0.25, 0; odd, so 1, 0.625, 0.5; brightness 1.0 gives
            // 255, 159, 127, i.e. 0xFF9F7F.
            t[i] = ((int)(r * v * 255) << 16) | ((int)(g * v * 255) << 8) | (int)(b * v * 255);
        }
        int[] gray = { 51, 80, 105, 130, 190, 255 };
        // Indices 250 to 255 are greys with equal bytes.
        for (int i = 0; i < 6; i++) t[250 + i] = gray[i] * 0x010101;
        return t;
    }
    private static void Hue(double h, out double r, out double g, out double b)
    {
        // c is a triangle wave rising 0 to 1 and back every 120 degrees, used as the middle
        // component; the sector picks which channel is full, middle or zero.
        double c = 1 - System.Math.Abs(h / 60 % 2 - 1), x = c;
        switch ((int)(h / 60) % 6)
        {
            case 0: r = 1; g = x; b = 0; break;
            case 1: r = x; g = 1; b = 0; break;
            case 2: r = 0; g = 1; b = x; break;
            case 3: r = 0; g = x; b = 1; break;
            case 4: r = x; g = 0; b = 1; break;
            default: r = 1; g = 0; b = x; break;
        }
    }
    /// <summary>
    /// Out-of-range indices, including 0, give white.
    /// </summary>
    public static int ToRgb(int aci) => aci < 1 || aci > 255 ? 0xFFFFFF : Table[aci];
}

public static class ScaleTable
{
    /// <summary>
    /// Every value Suggest returns is in this list.
    /// </summary>
    public static readonly int[] FrameScales = { 250, 500, 1000, 1250, 1500, 2500, 5000, 10000 };
    public static int Suggest(double areaM2)
    {
        // d is area in thousands of square metres; bands include their upper bound, so 20,000 m²
        // gives 1:500 and 20,001 gives 1:1250.
        double d = areaM2 / 1000;
        return d <= 20 ? 500 : d <= 150 ? 1250 : d <= 500 ? 2500 : d <= 10_000 ? 5000 : 10_000;
    }
    public static string Why(double areaM2)
    {
        double d = areaM2 / 1000;
        // These bands must stay in step with Suggest, whose result the text quotes.
        string band = d <= 20 ? "עד 20 דונם" : d <= 150 ? "20 עד 150 דונם" : d <= 500 ? "150 עד 500 דונם" : d <= 10_000 ? "500 עד 10,000 דונם" : "מעל 10,000 דונם";
        return $"שטח {d:0.###} דונם ({band}) ← 1:{Suggest(areaM2):#,0} לפי טבלת קני המידה";
    }
}

/// A proposed map frame.
public struct FrameRect
{
    public double X0, Y0, X1, Y1;
    public FrameRect(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    /// <summary>
    /// Corners are used as given, so W and H are negative when X1 &lt; X0 or Y1 &lt; Y0.
    /// </summary>
    public double W => X1 - X0;
    public double H => Y1 - Y0;
    /// <summary>
    /// A new list each call, from lower-left going counterclockwise when X1 &gt; X0 and Y1 &gt; Y0
    /// with Y up.
    /// </summary>
    public List<Pt> Ring => new() { new(X0, Y0), new(X1, Y0), new(X1, Y1), new(X0, Y1) };
}

/// <summary>Frames for a set of rings: one grid centred on their bounding box, keeping the frames that overlap them, top row first.</summary>
public static class FrameLayout
{
    /// <summary>
    /// The catalog frame matching both scale and size, or the default of FrameSize if none does.
    /// </summary>
    public static FrameSize Size(int scale, int size) => Catalog.Frames.FirstOrDefault(f => f.Scale == scale && f.Size == size);
    public static List<FrameRect> Layout(IEnumerable<List<Pt>> rings, double w, double h)
    {
        // Rings under three points bound no area and are dropped; none left, or a non-positive
        // frame size, gives no frames.
        var rs = rings.Where(r => r.Count >= 3).ToList();
        if (rs.Count == 0 || w <= 0 || h <= 0) return new();
        var b = Geo.Box.Of(rs.SelectMany(r => r));
        // The 1e-9 keeps an exact multiple from adding a column: width 1000 with w 500 gives 2,
        // 1001 gives 3; a zero width still gets one.
        int cols = System.Math.Max(1, (int)System.Math.Ceiling((b.MaxX - b.MinX) / w - 1e-9));
        int rows = System.Math.Max(1, (int)System.Math.Ceiling((b.MaxY - b.MinY) / h - 1e-9));
        // Centres the grid on the box: X from 0 to 1200 with w 500 gives 3 columns and x0 = (1200
        // - 1500)/2 = -150, so frames span -150 to 1350.
        double x0 = (b.MinX + b.MaxX - cols * w) / 2, y0 = (b.MinY + b.MaxY - rows * h) / 2;
        // The union is built once and each grid cell is intersected with it.
        var un = Topo.Union(rs);
        var outp = new List<FrameRect>();
        // Top row first and, within a row, the rightmost column first, so frames come out right to
        // left.
        for (int row = rows - 1; row >= 0; row--)
            for (int col = cols - 1; col >= 0; col--)
            {
                var f = new FrameRect(x0 + col * w, y0 + row * h, x0 + (col + 1) * w, y0 + (row + 1) * h);
                // Frames overlapping by at most 1e-6, such as those just touching, are left out.
                if (Topo.Area(Clipper2Lib.ClipType.Intersection, Topo.Paths(new[] { f.Ring }), un) > 1e-6) outp.Add(f);
            }
        return outp;
    }
}

/// Splitting one drawing into the files of a submission.
public static class Files
{
    /// <summary>
    /// Split emits files in this order, always including gvul and plan.
    /// </summary>
    public static readonly FileKind[] Order =
        { FileKind.Gvul, FileKind.Plan, FileKind.Entity, FileKind.Parcel, FileKind.Survey };

    /// <summary>
    /// Survey layers missing from the catalog are known by name: M plus three or four digits and an
    /// optional letter, or one of three fixed names, ignoring case.
    /// </summary>
    private static readonly Regex SurveyLayer =
        new(@"^(M\d{3,4}[A-Z]?|HEB_SURVEY|HEB1210|JRIGHT)$", RegexOptions.IgnoreCase);

    public const string PreviewLayer = "_MVT_PREVIEW";
    public const string CheckLayer = "_MVT_CHECK";

    /// <summary>Which file a LAYER belongs to. Null means it is none of the five.</summary>
    public static FileKind? KindOfLayer(string layer)
    {
        if (string.IsNullOrEmpty(layer)) return null;
        // These two names go to entity before any catalog lookup.
        if (layer.Equals("PARAMS", System.StringComparison.OrdinalIgnoreCase)
            || layer.Equals("HEB_ENTITY", System.StringComparison.OrdinalIgnoreCase)) return FileKind.Entity;
        // A layer listed under several roles takes the first of gvul, plan, parcel, entity; survey
        // is tried last.
        foreach (var k in new[] { FileKind.Gvul, FileKind.Plan, FileKind.Parcel, FileKind.Entity })
            if (Catalog.Layer(k, layer) != null) return k;
        if (Catalog.Layer(FileKind.Survey, layer) != null || SurveyLayer.IsMatch(layer)) return FileKind.Survey;
        return null;
    }

    public static string SafeName(string? s)
    {
        // Each run of other characters becomes one underscore and end underscores are trimmed: "
        // 12/345 x " gives "12_345_x"; nothing left gives "plan".
        var v = Regex.Replace((s ?? "").Trim(), @"[^A-Za-z0-9_\-]+", "_").Trim('_');
        return v.Length > 0 ? v : "plan";
    }
    /// <summary>
    /// E.g. Plan with "12/345" gives "plan_12_345.dwg".
    /// </summary>
    public static string FileName(FileKind k, string plan) => k.ToString().ToLowerInvariant() + "_" + SafeName(plan) + ".dwg";

    /// <summary>One drawing into the files it is made of, each with what it uses. Whatever has no kind is added to loose.</summary>
    public static Submission Split(Drawing all, string plan, List<Entity>? loose = null)
    {
        var outp = new Submission();
        var by = new Dictionary<FileKind, List<Entity>>();
        foreach (var e in all.Entities)
        {
            // Preview and check entities are dropped outright, not passed to loose.
            if (e.Layer.Equals(PreviewLayer, System.StringComparison.OrdinalIgnoreCase)
                || e.Layer.Equals(CheckLayer, System.StringComparison.OrdinalIgnoreCase)) continue;
            // Entities with no kind go to loose when it is given and are otherwise dropped.
            var k = KindOfLayer(e.Layer);
            if (k == null) { loose?.Add(e); continue; }
            (by.TryGetValue(k.Value, out var g) ? g : by[k.Value] = new()).Add(e);
        }
        foreach (var k in Order)
        {
            // Other roles are emitted only if they received entities.
            if (!by.TryGetValue(k, out var ents) && k != FileKind.Gvul && k != FileKind.Plan) continue;
            ents ??= new();
            var d = new Drawing { Kind = k, FileName = FileName(k, plan), AcadVersion = all.AcadVersion, LuPrec = all.LuPrec, InsUnits = all.InsUnits, Entities = ents };
            foreach (var sf in all.StyleFonts) d.StyleFonts[sf.Key] = sf.Value;
            // A layer goes to a file only if its own name maps to that role, not because its
            // entities use it.
            foreach (var l in all.Layers.Values) if (KindOfLayer(l.Name) == k) d.Layers[l.Name] = l;
            // Only blocks named by this file's top-level inserts are carried over.
            foreach (var n in ents.OfType<Insert>())
                if (all.Blocks.TryGetValue(n.Name, out var b)) d.Blocks[b.Name] = b;
            outp.Add(d);
        }
        return outp;
    }
}

public sealed class PlanInfo
{
    public bool SetUp;
    public string Number = "", Folder = "", SurveyFile = "", ParcelFile = "";
    /// <summary>
    /// The smallest scale Suggest returns.
    /// </summary>
    public int Scale = 500;
    /// <summary>
    /// An empty Number gives "plan".
    /// </summary>
    public string FileBase => Files.SafeName(Number);
}

/// Cell numbering: the next free number, renumbering, and label points.
public static class Cells
{
    /// <summary>
    /// Digits with at most one letter; the letter marks a split of that number.
    /// </summary>
    private static readonly Regex No = new(@"^(\d+)([A-Za-z]?)$");
    /// <summary>
    /// At most four characters, so "999A" passes and "10000" does not.
    /// </summary>
    public static bool Valid(string? s) => s != null && s.Length <= 4 && No.IsMatch(s);

    /// <summary>The next free cell number. The hole range 990-999 is used only on request.</summary>
    public static string Next(IEnumerable<string> existing, bool hole = false)
    {
        // Only the digit part counts, so "12A" marks 12 used; non-matching codes are ignored.
        var used = new HashSet<int>(existing.Select(e => No.Match(e ?? "")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)));
        if (hole)
        {
            // When 990 to 999 are all used, "999" is still returned.
            for (int n = 990; n <= 999; n++) if (!used.Contains(n)) return n.ToString();
            return "999";
        }
        // Continues after the highest number below 990: {1, 2, 5, 991} gives 6, none gives 1,
        // {989} gives 990, moved to 1000; used numbers are then stepped over.
        int m0 = used.Where(n => n < 990).DefaultIfEmpty(0).Max() + 1;
        if (m0 >= 990 && m0 <= 999) m0 = 1000;
        while (used.Contains(m0)) m0++;
        return m0.ToString();
    }

    /// <summary>Renumber in reading order (rows from the top, right to left); index 999 takes the hole range, lettered codes keep their letter.</summary>
    public static List<string> Renumber(IList<(Pt Anchor, int Index, string? Code)> cells)
    {
        var outp = new string[cells.Count];
        var order = Enumerable.Range(0, cells.Count).ToList();
        // Band height is the Y range over the square root of the count, halved: 4 cells spanning Y
        // 0 to 100 give 25; one cell uses 1, and the 1e-6 floor keeps equal Y from dividing by
        // zero.
        double band = cells.Count < 2 ? 1 : System.Math.Max(1e-6, (cells.Max(c => c.Anchor.Y) - cells.Min(c => c.Anchor.Y)) / System.Math.Max(1, System.Math.Sqrt(cells.Count)) / 2);
        // Higher bands first, then larger X first within a band.
        var ordered = order.OrderByDescending(i => System.Math.Floor(cells[i].Anchor.Y / band)).ThenByDescending(i => cells[i].Anchor.X).ToList();
        // cur is the last number given; hole is the next hole number.
        int cur = 0, hole = 990;
        var split = new Dictionary<string, int>();
        foreach (var i in ordered)
        {
            var c = cells[i];
            // Hole cells take 990, 991, ... in reading order, then 999 repeatedly past the range.
            if (c.Index == 999) { outp[i] = (hole > 999 ? 999 : hole++).ToString(); continue; }
            var m = No.Match(c.Code ?? "");
            if (m.Success && m.Groups[2].Value != "")
            {
                // Codes sharing a digit part share one new number: the first "7A" takes the next
                // number, a later "7B" reuses it; letters are upper-cased.
                if (!split.TryGetValue(m.Groups[1].Value, out var n)) split[m.Groups[1].Value] = n = Skip(++cur);
                cur = System.Math.Max(cur, n);
                outp[i] = n + m.Groups[2].Value.ToUpperInvariant();
                continue;
            }
            // Plain cells take the next number, jumping from 989 to 1000.
            outp[i] = (cur = Skip(cur + 1)).ToString();
        }
        return outp.ToList()!;
    }
    /// <summary>
    /// Any number in 990-999 becomes 1000, so normal numbering never lands there.
    /// </summary>
    private static int Skip(int n) => n >= 990 && n <= 999 ? 1000 : n;

    public static Pt LabelPoint(List<Pt> ring)
    {
        // The centroid is kept if PointInRing reports 1 and it lies farther from the ring than 5%
        // of the box's shorter side.
        var c = Geo.Centroid(ring);
        var b = Geo.Box.Of(ring);
        double minDist = System.Math.Min(b.MaxX - b.MinX, b.MaxY - b.MinY) * 0.05;
        if (Geo.PointInRing(c, ring, 1e-9) == 1 && Geo.DistToRing(c, ring) > minDist) return c;
        var best = c;
        double bestLen = -1;
        // Otherwise nine horizontal lines at 10% to 90% of the box height are scanned.
        for (int k = 1; k <= 9; k++)
        {
            double y = b.MinY + (b.MaxY - b.MinY) * k / 10.0;
            var xs = new List<double>();
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[j]; var d = ring[i];
                // The half-open test counts a vertex on the line once and skips horizontal edges;
                // x is interpolated along the edge.
                if ((a.Y > y) != (d.Y > y)) xs.Add(a.X + (y - a.Y) / (d.Y - a.Y) * (d.X - a.X));
            }
            xs.Sort();
            // Sorted crossings pair into inside spans by the even-odd rule; the widest span's
            // midpoint over all lines wins, e.g. crossings 0, 4, 6, 20 give spans 4 and 14 and x =
            // 13.
            for (int i = 0; i + 1 < xs.Count; i += 2)
                if (xs[i + 1] - xs[i] > bestLen) { bestLen = xs[i + 1] - xs[i]; best = new((xs[i] + xs[i + 1]) / 2, y); }
        }
        // With no crossings at all the centroid is returned as is.
        return best;
    }
}
