using Obrinia.Core;

namespace Obrinia.Ui;

/// <summary>
/// מצב השרטוט והבחירות.
/// </summary>
public sealed class Ctx
{
    public string AnimDir;
    public int BlueOpen;
    public int Loose;
    public int SelectedClosed;
    public bool Dark = true;                 // AutoCAD בברירת מחדל כהה
    public PlanInfo Plan = new();
    public string DrawingName = "";
    public List<List<Pt>> Blue = new();
    /// <summary>
    /// סכום שטחי טבעות הקו הכחול (ערך מוחלט לכל טבעת).
    /// </summary>
    public double BlueArea =>
        Blue.Sum(r => Math.Abs(Area(r)));

    /// <summary>
    /// Shoelace area; the sign follows winding. Square (0,0),(1,0),(1,1),(0,1) gives -1 here, and
    /// abs makes it 1. An empty ring gives 0.
    /// </summary>
    private static double Area(List<Pt> r)
    {
        double a = 0;
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
        {
            a += (r[j].X + r[i].X) * (r[j].Y - r[i].Y);
        }

        return a / 2;
    }
    public List<CellInfo> Cells = new();
    public List<FrameInfo> Frames = new();
    public Dictionary<FileKind, int> Counts = new();
    public CheckSummary LastCheck = new();
    public List<int> RecentCodes = new();
    public string LastGush = "";
    /// <summary>
    /// The plan number is used when set; otherwise the drawing name is made file-safe.
    /// </summary>
    public string FileBase =>
        string.IsNullOrWhiteSpace(Plan.Number) ? Files.SafeName(DrawingName) : Plan.Number;
    /// <summary>
    /// פעולת העזרה לפי נושא.
    /// </summary>
    public Action<string> Help = _ => { };

    /// <summary>
    /// Any kind not listed is titled as survey.
    /// </summary>
    public static string FileTitle(FileKind k) => k switch
    {
        FileKind.Gvul => "קו כחול והדפסה",
        FileKind.Plan => "תאי שטח",
        FileKind.Entity => "ישויות",
        FileKind.Parcel => "גושים וחלקות",
        _ => "מדידה"
    };

    /// <summary>
    /// Unlisted sizes show as their number. Sizes 0, 2 and 3 map straight to sheet names.
    /// </summary>
    public static string SizeTitle(int size) => size switch
    {
        0 => "A0",
        2 => "A2",
        3 => "A3",
        5 => "A0/2",
        6 => "A0×1.25",
        7 => "A0×1.5",
        8 => "2×A0",
        9 => "3×A0",
        _ => size.ToString()
    };

    /// <summary>
    /// Anything other than warning or error is titled as a note.
    /// </summary>
    public static string SeverityTitle(Severity s) => s switch
    {
        Severity.Warning => "אזהרה",
        Severity.Error => "שגיאה",
        _ => "הערה"
    };
}

/// <summary>
/// תא שטח מהשרטוט: ידית AutoCAD, מספר, קוד ייעוד ושטח.
/// </summary>
public sealed class CellInfo
{
    public string Handle;
    public string No;
    public int? Code;
    public double Area;
    public double X, Y;
}

/// <summary>
/// מסגרת גרפית בשרטוט: קטגוריה (קנה מידה), גודל דף ומספר דף.
/// </summary>
public sealed class FrameInfo
{
    public int Scale;
    public int Size;
    public int Page;
    public int Pages;
}

/// <summary>
/// סיכום הבדיקה האחרונה.
/// </summary>
public sealed class CheckSummary
{
    public int Errors;
    public int Warnings;
    public int Infos;
    public DateTime When;
    public bool Ran;
}
