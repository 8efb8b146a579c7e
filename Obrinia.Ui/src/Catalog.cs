/*
 * Holds the toolbox's fixed two-level menu as a static array of tasks, each with its branches, and
 * answers lookups by command and free-text searches over it. Entries are built through the B
 * helper. ByCommand and Search only read the array. Search matches each query word against a
 * string assembled from task and branch text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obrinia.Ui;

/// <summary>
/// The menu of the icon toolbox, as two hierarchical levels: a task (frame / parcel / block…) and
/// a branch inside it (auto, pick, draw…). Each branch carries a list of words for the search.
/// </summary>
public sealed class BranchDef
{
    /// <summary>
    /// Words is read only by Search, where it is joined with the titles and the command. Key is
    /// what TaskDef.Branch matches on.
    /// </summary>
    public string Key, Title, Words;
    public string? Anim;
    public char Shortcut;
    public bool Soon;
}

public sealed class TaskDef
{
    public int No;
    public string Title, Command, Summary;
    public string? Anim;
    /// <summary>
    /// A task counts as not ready once Phase is above 1, so with the default Phase of 1 it is
    /// ready.
    /// </summary>
    public bool Soon => Phase > 1;
    /// <summary>
    /// Must be assigned before Branch or Catalog.Search run, since both enumerate it directly.
    /// </summary>
    public BranchDef[] Branches = null!;

    /// <summary>
    /// Returns the first branch whose key equals the given one exactly, case included, or null when
    /// none does.
    /// </summary>
    public BranchDef? Branch(string key) => Branches.FirstOrDefault(b => b.Key == key);

    public int Phase = 1;
}

public static class Catalog
{
    /// <summary>
    /// Array order is the display order. Search keeps it within the ready and the not-ready tasks
    /// because OrderBy is stable.
    /// </summary>
    public static readonly TaskDef[] All =
    {
        new()
        {
            No = 1, Title = "הגדרת תכנית", Command = "MVTPLAN", Anim = "project",
            Summary = "מספר תכנית, קנה מידה, השכבות והבלוקים הרשמיים",
            Branches = new[]
            {
                B("new", "תכנית חדשה", 'N', "תכנית חדשה מספר קנה מידה שכבות בלוקים גופנים סגנונות הגדרה"),
                B("surveyor", "קבצי המודד", 'S', "מודד מדידה survey parcel קבצים מצורפים"),
            },
        },
        new()
        {
            No = 2, Title = "קו כחול", Command = "MVTGVUL", Anim = "blue-line",
            Summary = "גבול התכנית בשכבה pgvul1, סגור ובדוק",
            Branches = new[]
            {
                B("pick", "בחירת קו קיים", 'P', "קו כחול גבול תכנית pgvul1 בחירה פוליליין"),
                B("draw", "שרטוט קו חדש", 'D', "קו כחול גבול שרטוט"),
            },
        },
        new()
        {
            No = 3, Title = "תאי שטח", Command = "MVTCELL", Anim = "cells",
            Summary = "תא, ייעוד ומספר, שטח מחושב, מספור וצבעים",
            Branches = new[]
            {
                B("poly", "תא מפוליליין", 'P', "תא שטח pcell פוליליין ייעוד cellno"),
                B("inside", "לחיצה בתוך שטח", 'I', "תא שטח לחיצה בתוך שטח גבול קווים"),
                B("code", "שינוי ייעוד", 'C', "ייעוד קוד שינוי צבע"),
                B("renumber", "מספור מחדש", 'R', "מספור מספר תא סדר"),
                B("colors", "צבעי ייעוד", 'H', "צבע האטץ' תצוגה מקרא"),
            },
        },
        new()
        {
            No = 4, Title = "מסגרות הדפסה", Command = "MVTFRAME", Anim = "frames",
            Summary = "מסגרות hadpasa לפי טבלת הגדלים, בלי סיבוב",
            Branches = new[]
            {
                B("auto", "פריסה על הקו הכחול", 'A', "מסגרת הדפסה גיליון פריסה hadpasa"),
                B("single", "מסגרת בודדת", 'S', "מסגרת הדפסה בודדת מיקום"),
            },
        },
        new()
        {
            No = 5, Title = "גושים, חלקות וישויות", Command = "MVTPARCEL", Anim = "parcels-entities",
            Summary = "גוש 1601, חלקה 1603, ישויות 1 מ\"מ פנימה",
            Branches = new[]
            {
                B("gush", "גוש", 'G', "גוש 1601 מספר גוש סטטוס מוסדר"),
                B("parcel", "חלקה", 'H', "חלקה 1602 1603 מספר חלקה"),
                B("entity", "ישות", 'E', "ישות קו בניין זיקת הנאה שימור אופסט פנימה"),
            },
        },
        new()
        {
            No = 6, Title = "בדיקה לפני הגשה", Command = "MVTCHECK", Anim = "check",
            Summary = "כל בדיקות השרת על השרטוט החי, עם זום ותיקון",
            Branches = new[] { B("check", "בדיקה", 'K', "בדיקה שגיאות רווחים חפיפות שרת") },
        },
        new()
        {
            No = 7, Title = "ייצוא להגשה", Command = "MVTEXPORT", Anim = "export",
            Summary = "חמישה קובצי DWG 2004 ו-ZIP שטוח",
            Branches = new[] { B("export", "ייצוא", 'E', "ייצוא zip dwg הגשה קבצים") },
        },
    };

    /// <summary>
    /// Leaves Anim null and Soon false unless they are passed, so every branch below gets those
    /// defaults.
    /// </summary>
    static BranchDef B(string key, string title, char shortcut, string words, string? anim = null, bool soon = false) =>
        new() { Key = key, Title = title, Shortcut = shortcut, Words = words, Anim = anim, Soon = soon };

    /// <summary>
    /// Uses First, so an unknown command throws InvalidOperationException instead of returning
    /// null.
    /// </summary>
    public static TaskDef ByCommand(string cmd) => All.First(t => t.Command == cmd);

    /// <summary>Task-and-branch pairs whose titles, words and command hold every word of the query; tasks not ready yet come last.</summary>
    public static List<(TaskDef Task, BranchDef Branch)> Search(string query)
    {
        // A null query is treated as empty. Splitting on spaces and commas with empty entries
        // removed turns "a,, b" into two words.
        var q = (query ?? "").Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<(TaskDef, BranchDef)>();
        // A query with no words gives no hits, not the whole catalog.
        if (q.Length == 0) return hits;

        foreach (var t in All)
            foreach (var b in t.Branches)
            {
                // The task Summary is not searched. Example: "pgvul1 mvt" matches only the pick
                // branch of task 2, since pgvul1 is in its words and mvt is found in MVTGVUL when
                // case is ignored.
                string hay = $"{t.Title} {b.Title} {b.Words} {t.Command}";
                if (q.All(w => hay.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0))
                    hits.Add((t, b));
            }
        // false sorts before true, so ready tasks come first.
        return hits.OrderBy(x => x.Item1.Soon).ToList();
    }
}
