/*
 * Builds the contents of the task windows for each step of preparing a plan: plan setup, attaching
 * survey files, the blue boundary, area cells, print frames, blocks and parcels, checking, export,
 * fix approval, reports, messages and the intro screen. Each public method looks up a task
 * definition by command name and hands `Window` a build callback. `TaskWindow` calls that callback
 * with the chosen branch name. The callback adds sections and sets `w.Check` and `w.Refresh`.
 * `Refresh` copies the current control values into the request object passed in, so the request is
 * only up to date after `Refresh` has run. Input boxes and combos call `w.Changed` when edited.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Obrinia.Core;

namespace Obrinia.Ui;

/// <summary>
/// Static factory for the task windows. It holds no state of its own; each window's state lives in
/// local variables captured by the closures it installs.
/// </summary>
public static class Forms
{
    /// <summary>
    /// A branch list is passed only when the task has more than one branch; with one branch, null
    /// is passed in its place. The build callback receives the window and the selected branch name.
    /// </summary>
    private static TaskWindow Window(Ctx ctx, TaskDef t, string heading, string explain,
        string? start, Action<TaskWindow, string> build) =>
        new(ctx.Dark, ctx.AnimDir, t.Title, heading, explain, t.Anim,
            t.Branches.Length > 1 ? t.Branches : null, start, build);

    // ---------- fields ----------

    private static TextBox LtrBox(string text, Action changed)
    {
        // A null starting text becomes empty. The box is left-to-right with right alignment, so
        // numbers and Latin names read correctly inside the right-to-left layout.
        var b = new TextBox { Text = text ?? "", FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Right };
        // Every text change is forwarded to the callback, which is usually `w.Changed`. A null
        // callback is tolerated.
        b.TextChanged += (_, _) => changed?.Invoke();
        return b;
    }

    /// <summary>
    /// Formats square metres with thousands separators and two decimals, then the same area in
    /// dunam (m² / 1000, up to three decimals). Example: 12345.6 gives "12,345.60" and "12.346".
    /// The invariant culture keeps the separators fixed whatever the machine locale.
    /// </summary>
    private static string Area(double m2) =>
        m2.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture) + " מ\"ר (" +
        (m2 / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " דונם)";

    /// <summary>
    /// Each item shows "1:" plus the scale and carries the numeric scale in `Tag`. `Picked` and the
    /// lookups below read that `Tag`.
    /// </summary>
    private static ComboBox ScaleCombo(int scale)
    {
        var c = new ComboBox();
        foreach (var f in ScaleTable.FrameScales)
            c.Items.Add(new ComboBoxItem { Content = "1:" + f.ToString("#,0"), Tag = f, FlowDirection = FlowDirection.LeftToRight });
        // Selects the item whose `Tag` equals the requested scale. When no item matches, it falls
        // back to the second entry of `FrameScales`.
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == scale)
                       ?? c.Items[1];
        return c;
    }

    /// <summary>
    /// The negative top margin pulls a standalone warning up toward the section above it.
    /// </summary>
    private static UIElement Pad(UIElement e) =>
        new Border { Child = e, Margin = new Thickness(16, -6, 16, 12) };

    // ---------- תכנית / הקמת תכנית ----------

    public static TaskWindow Plan(Ctx ctx, PlanRequest req, string? start = null)
    {
        // The "surveyor" branch opens the survey-file attachment form. Any other branch opens the
        // new or updated plan setup. The branch name is stored on the request before either form
        // is built.
        var t = Catalog.ByCommand("MVTPLAN");
        return Window(ctx, t, "הגדרת תכנית",
            "השרטוט הזה הוא כל התכנית. כל שכבה שייכת לאחד מחמשת הקבצים של מבא\"ת, ובייצוא כל קובץ נשמר לבד בשם הנכון.",
            start, (w, b) =>
            {
                req.Branch = b;
                if (b == "surveyor") Surveyor(ctx, req, w);
                else NewPlan(ctx, req, w);
            });
    }

    private static void NewPlan(Ctx ctx, PlanRequest req, TaskWindow w)
    {
        // Starts from the plan's current number, so reopening the window on a configured drawing
        // shows what is already set.
        var num = LtrBox(ctx.Plan.Number, w.Changed);
        // Initial scale priority: the plan's saved scale if it is already set up; otherwise a
        // suggestion from the blue-line area if blue lines exist; otherwise 1:500.
        var scale = ScaleCombo(ctx.Plan.SetUp ? ctx.Plan.Scale
                                              : ctx.Blue.Count > 0 ? ScaleTable.Suggest(ctx.BlueArea) : 500);
        scale.SelectionChanged += (_, _) => w.Changed();
        // Estimated area in dunam. It is only used when the drawing has no blue line, and its row
        // is omitted from the section in that case.
        var dunam = LtrBox("", w.Changed);
        var why = Theme.Note("");
        var use = new Button { Content = "השתמש בהצעה", MinWidth = 0, Margin = new Thickness(0, 6, 0, 0),
                               HorizontalAlignment = HorizontalAlignment.Left };
        // Shared between `Refresh`, which writes it, and the button handler, which reads it. Zero
        // means there is no suggestion.
        int suggested = 0;
        use.Click += (_, _) =>
        {
            // `First` needs `suggested` to be in the combo. `Refresh` shows this button only when
            // `FrameScales` contains the suggestion, so the click can find it.
            if (suggested > 0) scale.SelectedItem = scale.Items.Cast<ComboBoxItem>()
                .First(i => (int)i.Tag! == suggested);
        };

        w.Add(Theme.Section("התכנית", [
            Theme.Row("מספר תכנית (לא חובה)", num, 120),
            ctx.Blue.Count > 0 ? null : Theme.Row("שטח משוער (דונם)", dunam, 120),
            Theme.Row("קנה מידה", scale, 120),
            why, use,
        ]));

        // הקבצים, בדיוק כמו שייכתבו
        var files = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // One row per file kind, in `Files.Order`. Column 0 holds the title and column 1 holds the
        // file name. `Refresh` relies on the name being the second child and on its `Tag` holding
        // the kind.
        foreach (var k in Files.Order)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Survey and parcel files get an extra remark, since those two kinds normally come
            // from the surveyor.
            var lb = Theme.Text(Ctx.FileTitle(k) + (k is FileKind.Survey or FileKind.Parcel ? " · בדרך כלל מהמודד" : ""), 12);
            row.Children.Add(lb);
            var fn = Theme.Fg(Theme.Ltr("", 12), "Dim");
            fn.FontFamily = Theme.Mono;
            fn.Tag = k;
            Grid.SetColumn(fn, 1);
            row.Children.Add(fn);
            files.Children.Add(row);
        }
        var stats = new ContentControl();
        w.Add(Theme.Section("מה ייכנס לשרטוט", [
            stats,
            Theme.Note("השכבות, סגנונות הטקסט (גופן HEBTXT), סוגי הקו והבלוקים המקוריים נטענים מהקבצים הרשמיים של מינהל התכנון. דיוק 6 ספרות, יחידות מטרים."),
            files,
        ]));

        // When the drawing is already a plan, a warning names the plan, or says it has no number,
        // so the user knows confirming will update the existing plan.
        if (ctx.Plan.SetUp)
            w.Add(Pad(Theme.Warn("השרטוט כבר מוגדר כתכנית " + (ctx.Plan.Number.Length > 0 ? ctx.Plan.Number : "בלי מספר") +
                ". אישור יעדכן את הפרטים וישלים רק מה שחסר. שום דבר לא יימחק.", false)));

        // This form has no blocking validation; every field is optional or has a default.
        w.Check = () => null;
        w.Refresh = () =>
        {
            // Area source: the measured blue area if any blue line exists; otherwise the typed
            // dunam value times 1000. Example: "2.5" gives 2500 m². An unparsable, zero or
            // negative entry gives 0, which means no suggestion.
            double m2 = ctx.Blue.Count > 0 ? ctx.BlueArea
                      : double.TryParse(dunam.Text.Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d * 1000 : 0;
            suggested = m2 > 0 ? ScaleTable.Suggest(m2) : 0;
            why.Text = m2 > 0
                ? ScaleTable.Why(m2) + (ctx.Blue.Count > 0 ? " (מהקו הכחול שבשרטוט)." : ".") +
                  " היחידה המקצועית רשאית לקבוע אחרת. אין להגיש בקנ\"מ מפורט מ-1:500."
                : "הקלד שטח משוער כדי לקבל הצעה מטבלת קני המידה, או בחר בעצמך.";
            // The button appears only when there is a suggestion, it differs from the current
            // choice, and it is one of the selectable frame scales.
            use.Visibility = suggested > 0 && suggested != Picked(scale) && ScaleTable.FrameScales.Contains(suggested)
                ? Visibility.Visible : Visibility.Collapsed;

            foreach (UIElement item in files.Children)
            {
                var fn = (TextBlock)((Grid)item).Children[1];
                var k = (FileKind)fn.Tag!;
                // File names are based on the typed plan number when there is one; otherwise on a
                // sanitised form of the drawing name.
                fn.Text = Files.FileName(k, num.Text.Trim().Length > 0 ? num.Text.Trim() : Files.SafeName(ctx.DrawingName));
            }
            // Counts the official layers whose status is not "ignore" across the first four kinds
            // in `Files.Order`.
            int entities = Files.Order.Take(4).Sum(k => Core.Catalog.LayersOf(k).Count(l => l.Status != "ignore"));
            stats.Content = Theme.Stats((entities.ToString(), "שכבות רשמיות", Theme.Tone.Plain),
                ("5", "קבצים בהגשה", Theme.Tone.Plain), ("1:" + Picked(scale).ToString("#,0"), "קנה מידה", Theme.Tone.Plain));

            // Writes the request last, after all displays are updated. The primary label switches
            // between updating and defining the plan.
            req.Number = num.Text.Trim();
            req.Scale = Picked(scale);
            w.SetPrimary(ctx.Plan.SetUp ? "עדכן תכנית" : "הגדר תכנית");
        };
        w.SetHelp("עזרה: חמשת הקבצים", () => ctx.Help("plan"));
    }

    /// <summary>
    /// Reads the scale from the selected item's `Tag`. A selection must exist, which `ScaleCombo`
    /// provides.
    /// </summary>
    private static int Picked(ComboBox c) => (int)((ComboBoxItem)c.SelectedItem!).Tag!;

    // ---------- צירוף קובץ מודד ----------

    private static void Surveyor(Ctx ctx, PlanRequest req, TaskWindow w)
    {
        // Paths start from the plan's saved survey and parcel files. Both boxes feed `w.Changed`,
        // so `Check` and `Refresh` rerun on every edit.
        var sv = new TextBox { Text = ctx.Plan.SurveyFile };
        var pc = new TextBox { Text = ctx.Plan.ParcelFile };
        sv.TextChanged += (_, _) => w.Changed();
        pc.TextChanged += (_, _) => w.Changed();

        w.Add(Theme.Section("קבצי המודד", [
            Theme.Row("מדידה (survey)", Theme.FileRow(sv, () => OpenFile("קובצי DWG|*.dwg", sv.Text), "עיון…"), 110),
            Theme.Row("גושים וחלקות (parcel)", Theme.FileRow(pc, () => OpenFile("קובצי DWG|*.dwg", pc.Text), "עיון…"), 110),
            Theme.Note("הקבצים של המודד נכנסים להגשה כמו שהם: לא נפתחים ולא נשמרים מחדש, כדי לא להרוס את המרת העברית (קובץ _fix). הבדיקה קוראת אותם ובודקת אותם יחד עם השרטוט."),
        ]));

        var state = new StackPanel();
        w.Add(Theme.Section("מצב", [state]));
        w.Check = () =>
        {
            // Whitespace and then surrounding quotes are stripped, so a path pasted with quotes
            // still matches. An empty box is allowed; a filled one must exist and end in ".dwg",
            // compared without regard to case.
            foreach (var p in new[] { sv.Text.Trim().Trim('"'), pc.Text.Trim().Trim('"') })
                if (p.Length > 0 && (!File.Exists(p) || !p.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)))
                    return "הקובץ לא נמצא או שאינו DWG: " + p;
            return null;
        };
        w.Refresh = () =>
        {
            state.Children.Clear();
            foreach (var (name, box, kind) in new[] { ("מדידה", sv, FileKind.Survey), ("גושים וחלקות", pc, FileKind.Parcel) })
            {
                var p = box.Text.Trim().Trim('"');
                int n = ctx.Counts.TryGetValue(kind, out var c) ? c : 0;
                // Precedence for each kind: if a path is given, it reports whether the file exists
                // and notes a "_fix" name suffix. If no path is given, it reports how many
                // entities of that kind the drawing holds, or that the kind is not included.
                string line = p.Length > 0
                    ? File.Exists(p)
                        ? "קובץ המודד ייכנס להגשה" + (Path.GetFileNameWithoutExtension(p).EndsWith("_fix", StringComparison.OrdinalIgnoreCase) ? " (עבר המרת עברית, נשמר כמו שהוא)" : "")
                        : "הקובץ לא נמצא"
                    : n > 0 ? n + " ישויות בשרטוט הזה ייכנסו לקובץ" : "לא ייכנס להגשה";
                state.Children.Add(Theme.Text(name + ": " + line, 12));
            }
            // The request gets the same quote-stripped paths that `Check` validated.
            req.SurveyFile = sv.Text.Trim().Trim('"');
            req.ParcelFile = pc.Text.Trim().Trim('"');
            w.SetPrimary("שמור");
        };
    }

    // ---------- קו כחול (גבול התכנית) ----------

    public static TaskWindow Gvul(Ctx ctx, GvulRequest req, string? start = null)
    {
        // Both branches share the scale checkbox and the current-state summary. Only the
        // instructions and the primary label depend on whether the branch is "draw".
        var t = Catalog.ByCommand("MVTGVUL");
        return Window(ctx, t, "קו כחול",
            "גבול התכנית: פוליליין סגור בשכבה [pgvul1]. בתכנית מפוצלת, פוליליין לכל מתחם. חור בתכנית לא מסמנים בקו הכחול אלא בתא שטח בייעוד 999.",
            start, (w, b) =>
            {
                req.Branch = b;
                // The checkbox writes straight into `req.SetScale` on each toggle, with no
                // `Refresh` step.
                var set = new CheckBox { Content = "לעדכן את קנה המידה של התכנית לפי השטח", IsChecked = req.SetScale };
                set.Checked += (_, _) => req.SetScale = true;
                set.Unchecked += (_, _) => req.SetScale = false;

                var now = new StackPanel();
                // Summary of closed blue lines, their area in dunam (a dash when there are none),
                // and the number of open ones. The open count turns to the error tone when it is
                // above zero.
                now.Children.Add(Theme.Stats(
                    (ctx.Blue.Count.ToString(), "קווים כחולים סגורים", ctx.Blue.Count > 0 ? Theme.Tone.Ok : Theme.Tone.Plain),
                    (ctx.Blue.Count > 0 ? (ctx.BlueArea / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "—", "דונם", Theme.Tone.Plain),
                    (ctx.BlueOpen.ToString(), "לא סגורים", ctx.BlueOpen > 0 ? Theme.Tone.Error : Theme.Tone.Plain)));
                // Open boundary polylines get an extra warning pointing the user to this tool.
                if (ctx.BlueOpen > 0)
                    now.Children.Add(Theme.Warn("יש בשכבה pgvul1 פוליליין פתוח. השרת דוחה פוליגון לא סגור (שגיאה 19). בחר אותו כאן ותוסף יסגור אותו.", true));
                w.Add(Theme.Section("עכשיו בשרטוט", [now]));

                if (b == "draw")
                    w.Add(Theme.Section("איך משרטטים", [
                        Theme.Rich("לוחצים נקודה אחרי נקודה. [C] סוגר את הקו, או לוחצים שוב על הנקודה הראשונה. הקו נכנס לשכבה pgvul1 ונבדק מיד: סגור, בלי חיתוך עצמי, ברשת ישראל.", 12.5),
                        set]));
                else
                    w.Add(Theme.Section("איך בוחרים", [
                        Theme.Rich("בוחרים פוליליין אחד או יותר. כל אחד עובר לשכבה pgvul1 ונסגר אם צריך (נקודת הסוף מוצמדת להתחלה, בלי כפילות). קו פתוח בפער גדול מ-1 ס\"מ לא נסגר אוטומטית ותקבל הודעה.", 12.5),
                        set]));

                w.SetPrimary(b == "draw" ? "שרטט" : "בחר קו");
            });
    }

    // ---------- תאי שטח ----------

    public static TaskWindow Cell(Ctx ctx, CellRequest req, string? start = null)
    {
        // "renumber" and "colors" have their own forms. Every other branch, including "code", goes
        // through `CellMake` with the branch name.
        var t = Catalog.ByCommand("MVTCELL");
        return Window(ctx, t, "תאי שטח",
            "כל תא: פוליליין סגור בשכבה [pcell] ובתוכו בלוק [cellno] אחד עם מספר, קוד ייעוד ושטח מחושב. התאים מכסים את הקו הכחול בלי רווחים ובלי חפיפות.",
            start, (w, b) =>
            {
                req.Branch = b;
                if (b == "renumber") { Renumber(ctx, req, w); return; }
                if (b == "colors") { Colors(ctx, req, w); return; }
                CellMake(ctx, req, w, b);
            });
    }

    private static void CellMake(Ctx ctx, CellRequest req, TaskWindow w, string b)
    {
        // The picker starts on the request's code, else the most recent code. The `int?` cast
        // makes an empty recent list give null rather than 0.
        var picker = new CodePicker(req.Code ?? ctx.RecentCodes.Cast<int?>().FirstOrDefault(), ctx.RecentCodes);
        picker.Picked += c => { req.Code = c; w.Changed(); };
        // Syncs the request right away, so `Check` sees a code even if the user never touches the
        // picker.
        req.Code = picker.Code;
        w.Add(Theme.Section("ייעוד", [picker]));

        var no = LtrBox("", w.Changed);
        var show = new CheckBox { Content = "להציג את צבע הייעוד בשרטוט (לא נכנס להגשה)", IsChecked = req.Colors };
        show.Checked += (_, _) => req.Colors = true;
        show.Unchecked += (_, _) => req.Colors = false;

        var preview = new StackPanel();
        // The "code" branch only changes the code on existing cells, so it gets no number field,
        // just the colour checkbox.
        if (b != "code")
        {
            w.Add(Theme.Section("מספר התא", [
                Theme.Row("מספר", no, 70),
                Theme.Note("ריק = המספר הפנוי הבא. עד 4 תווים; אות רק אחרי מספר (10A) ורק במגרש שמחולק לתאים. ייעוד 999 מקבל 990-999."),
                show,
            ]));
        }
        else
        {
            w.Add(Theme.Section(null, [show]));
        }
        w.Add(Theme.Section("מה יקרה", [preview]));

        w.Check = () =>
        {
            // Order of checks: a code is required; a typed number must pass `Cells.Valid`; it must
            // not match an existing cell number ignoring case (so "10a" clashes with "10A"). An
            // empty number is accepted and filled in later.
            if (req.Code == null) return "בחר ייעוד מהרשימה.";
            var n = no.Text.Trim();
            if (n.Length > 0 && !Cells.Valid(n))
                return "מספר תא: עד 4 תווים, ספרות ואחריהן אות אחת לכל היותר (10A).";
            if (n.Length > 0 && ctx.Cells.Any(c => string.Equals(c.No, n, StringComparison.OrdinalIgnoreCase)))
                return "כבר יש תא מספר " + n + ". מספר תא חייב להיות ייחודי (שגיאה 15).";
            return null;
        };
        w.Refresh = () =>
        {
            preview.Children.Clear();
            req.No = no.Text.Trim();
            // Preview number: the typed one, or the next free number from `Cells.Next`. The flag
            // tells it whether the chosen code is 999.
            var next = req.No.Length > 0 ? req.No
                : Cells.Next(ctx.Cells.Select(c => c.No), req.Code == 999);
            var sym = req.Code != null ? Core.Catalog.Symbol(req.Code.Value) : null;
            string what = sym == null ? "" : sym.Code + " " + sym.Name;

            // The "code" branch shows only instructions and returns before the stats, the
            // blue-line warning and the other primary labels.
            if (b == "code")
            {
                preview.Children.Add(Theme.Text("בוחרים תאים בשרטוט (את הפוליליין או את הבלוק). הקוד בבלוק cellno של כל תא יתעדכן" + (what.Length > 0 ? " ל-" + what : "") + ".", 12.5));
                w.SetPrimary("בחר תאים");
                return;
            }
            preview.Children.Add(Theme.Stats(
                (next, "מספר התא", Theme.Tone.Plain),
                (ctx.Cells.Count.ToString(), "תאים בשרטוט", Theme.Tone.Plain),
                (ctx.Cells.Count > 0 ? (ctx.Cells.Sum(c => c.Area) / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "0", "דונם בתאים", Theme.Tone.Plain)));
            preview.Children.Add(Theme.Note(b == "inside"
                ? "לוחצים בתוך שטח שסגור בקווים. נוצר פוליליין סגור בשכבה pcell לאורך הגבול, ובלוק cellno במרכז: " + next + " · " + what + ". השטח מחושב מהפוליליין, כולל קשתות."
                : "בוחרים פוליליין סגור אחד או יותר. כל אחד עובר לשכבה pcell ומקבל בלוק cellno במרכזו: " + next + (ctx.SelectedClosed > 1 ? " והלאה" : "") + " · " + what + ". השטח מחושב בדיוק מהפוליליין."));
            // Missing blue line is a non-blocking warning. Cells can still be created.
            if (ctx.Blue.Count == 0)
                preview.Children.Add(Theme.Warn("עוד אין קו כחול. אפשר ליצור תאים, אבל הבדיקה תדרוש שהם יכסו את הקו הכחול.", false));

            // Primary label: the "inside" branch asks for a click; the selection branch shows how
            // many closed polylines are selected, or asks the user to select some.
            w.SetPrimary(b == "inside" ? "לחץ בתוך שטח"
                : ctx.SelectedClosed > 0 ? "צור " + ctx.SelectedClosed + " תאים מהבחירה"
                : "בחר פוליליינים");
        };
    }

    private static void Renumber(Ctx ctx, CellRequest req, TaskWindow w)
    {
        // Each cell becomes (centre point, code or 0 when missing, current number). The result
        // `nums` is indexed in parallel with `ctx.Cells`, so it is read by the same position.
        var list = ctx.Cells.Select(c => (new Pt(c.X, c.Y), c.Code ?? 0, c.No)).ToList();
        var nums = Cells.Renumber(list);
        // A cell counts as changed when its new number differs from the old one ignoring case. A
        // cell with no number counts as changed if it gets one.
        int changed = ctx.Cells.Where((c, i) => !string.Equals(c.No, nums[i], StringComparison.OrdinalIgnoreCase)).Count();

        var preview = new StackPanel();
        preview.Children.Add(Theme.Stats(
            (ctx.Cells.Count.ToString(), "תאים", Theme.Tone.Plain),
            (changed.ToString(), "יקבלו מספר חדש", changed > 0 ? Theme.Tone.Warn : Theme.Tone.Ok)));
        // At most eight changed cells are listed as "old ← new · code".
        var sample = ctx.Cells.Select((c, i) => (c, no: nums[i]))
            .Where(x => !string.Equals(x.c.No, x.no, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();
        foreach (var (c, no) in sample)
            preview.Children.Add(Theme.Text((string.IsNullOrEmpty(c.No) ? "(בלי מספר)" : c.No) + " ← " + no +
                "   ·   " + (c.Code?.ToString() ?? "?"), 12));
        // Example: with 11 changes, eight rows are listed followed by a note for the remaining 3.
        if (changed > sample.Count) preview.Children.Add(Theme.Note("ועוד " + (changed - sample.Count)));

        w.Add(Theme.Section("סדר הקריאה: משורה עליונה למטה, מימין לשמאל", [
            preview,
            Theme.Note("ייעוד 999 מקבל 990 ומעלה. תאים שחולקו באותיות (10A, 10B) נשארים יחד תחת מספר אחד. ההוראות במערכת מפנות למספרי התאים: מספרים מחדש לפני שכותבים אותן."),
        ]));
        // With no cells the primary button is disabled. With nothing to change it only closes.
        w.SetPrimary(changed > 0 ? "מספר מחדש" : "סגור", ctx.Cells.Count > 0);
    }

    private static void Colors(Ctx ctx, CellRequest req, TaskWindow w)
    {
        // Segment index 0 sets `req.Show` true and index 1 sets it false. The start index comes
        // from the current value.
        var seg = Theme.Seg(["להציג צבעים", "להסתיר צבעים"], req.Show ? 0 : 1, i => req.Show = i == 0);
        var legend = new WrapPanel();
        // Legend of up to 12 distinct codes in ascending order. Codes without a catalogue symbol
        // are skipped, so fewer than 12 may appear.
        foreach (var code in ctx.Cells.Where(c => c.Code != null).Select(c => c.Code!.Value).Distinct().OrderBy(c => c).Take(12))
        {
            var sym = Core.Catalog.Symbol(code);
            if (sym == null) continue;
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 6) };
            sp.Children.Add(CodePicker.Swatch(sym, 26, 16));
            sp.Children.Add(Theme.Text(" " + code + " " + sym.Name, 12));
            legend.Children.Add(sp);
        }
        w.Add(Theme.Section("צבעי ייעוד בשרטוט", [
            seg,
            legend,
            Theme.Note("הצבע הוא תצוגה בלבד, בשכבה _MVT_PREVIEW: הוא לא נכנס לייצוא ולא לבדיקה. השרת צובע את התשריט לבד לפי הקוד."),
        ]));
        w.SetPrimary("החל");
    }

    // ---------- מסגרות הדפסה ----------

    public static TaskWindow Frame(Ctx ctx, FrameRequest req, string? start = null)
    {
        // The build callback wires the scale and size combos. The `Refresh` closure turns the
        // chosen scale and sheet size into either a single-frame instruction or an automatic
        // layout over the blue lines.
        var t = Catalog.ByCommand("MVTFRAME");
        return Window(ctx, t, "מסגרות הדפסה",
            "מלבן בשכבה [hadpasa] ובתוכו בלוק hadpasa אחד, עם השדות SIZE, SCALE, PAGE ו-PAGES. המסגרות מכסות את כל הקו הכחול, בגודל מטבלת המסגרות, ואף פעם לא מסובבות.",
            start, (w, b) =>
            {
                req.Branch = b;
                // Starts from the plan's scale, falling back as `ScaleCombo` does when that scale
                // is not listed.
                var scale = ScaleCombo(ctx.Plan.Scale);
                var size = new ComboBox();
                void FillSize()
                {
                    // The size to keep across refills: the current selection, or `req.Size` on the
                    // first fill when nothing is selected yet.
                    int keep = (size.SelectedItem as ComboBoxItem)?.Tag is int k ? k : req.Size;
                    size.Items.Clear();
                    // Only frames defined for the selected scale are listed, sorted by size. Each
                    // item's `Tag` holds the size code.
                    foreach (var f in Core.Catalog.Frames.Where(f => f.Scale == Picked(scale)).OrderBy(f => f.Size))
                        size.Items.Add(new ComboBoxItem
                        {
                            Content = Ctx.SizeTitle(f.Size) + " · " + f.W.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "×" + f.H.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " מ'",
                            Tag = f.Size,
                        });
                    // Reselects the kept size if the new scale offers it, else the first size. If
                    // there are none, the selection is null and `Refresh` then sees size 0.
                    size.SelectedItem = size.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == keep) ?? (size.Items.Count > 0 ? size.Items[0] : null);
                }
                FillSize();
                // The scale combo refills the size list before signalling, so `Refresh` reads a
                // size that belongs to the new scale.
                scale.SelectionChanged += (_, _) => { FillSize(); w.Changed(); };
                size.SelectionChanged += (_, _) => w.Changed();

                // The replace option is shown only in the "auto" branch and only when frames
                // already exist.
                var del = new CheckBox { Content = "למחוק את המסגרות הקיימות (" + ctx.Frames.Count + ")", IsChecked = req.Replace };
                del.Checked += (_, _) => req.Replace = true;
                del.Unchecked += (_, _) => req.Replace = false;

                w.Add(Theme.Section("גודל", [
                    Theme.Row("קנה מידה", scale, 90), Theme.Row("גיליון", size, 90),
                    b == "auto" && ctx.Frames.Count > 0 ? del : null,
                ]));

                var preview = new StackPanel();
                w.Add(Theme.Section("מה יקרה", [preview]));

                w.Refresh = () =>
                {
                    preview.Children.Clear();
                    req.Scale = Picked(scale);
                    // No size selected gives 0. `FrameLayout.Size` is then asked about that pair,
                    // and a null answer disables creation.
                    req.Size = (size.SelectedItem as ComboBoxItem)?.Tag is int k2 ? k2 : 0;
                    var cell = FrameLayout.Size(req.Scale, req.Size);
                    if (cell == null) { w.SetPrimary("צור", false); return; }

                    // A single frame is placed by the user, so no layout is computed; the A3
                    // warning still applies.
                    if (b == "single")
                    {
                        preview.Children.Add(Theme.Text("לוחצים על הפינה השמאלית התחתונה של המסגרת. מסגרת של " + cell.W.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "×" + cell.H.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " מ' נכנסת ישרה, עם בלוק hadpasa בפינה. מספרי הגיליונות (PAGE/PAGES) מתעדכנים בכל המסגרות.", 12.5));
                        if (req.Size == (int)SizeCode.A3) preview.Children.Add(Theme.Warn("גיליון A3 מותר רק בתכנית הוראתית ובאישור.", false));
                        w.SetPrimary("מקם מסגרת");
                        return;
                    }
                    // The layout is computed from the blue lines and the frame width and height.
                    // The count shown and passed on is `req.Layout.Count`.
                    req.Layout = FrameLayout.Layout(ctx.Blue, cell.W, cell.H);
                    if (ctx.Blue.Count == 0)
                    {
                        preview.Children.Add(Theme.Warn("אין קו כחול סגור בשרטוט. קודם קו כחול, אחר כך המסגרות שמכסות אותו.", true));
                        w.SetPrimary("צור מסגרות", false);
                        return;
                    }
                    preview.Children.Add(Theme.Stats(
                        (req.Layout.Count.ToString(), "גיליונות", Theme.Tone.Plain),
                        (Ctx.SizeTitle(req.Size), "גודל", Theme.Tone.Plain),
                        ("1:" + req.Scale.ToString("#,0"), "קנה מידה", Theme.Tone.Plain)));
                    preview.Children.Add(Theme.Note("רשת של מסגרות שווות סביב הקו הכחול; מסגרת שלא נוגעת בתכנית לא נוצרת. גיליון 1 = השורה העליונה, מימין."));
                    if (req.Size == (int)SizeCode.A3) preview.Children.Add(Theme.Warn("גיליון A3 מותר רק בתכנית הוראתית ובאישור.", false));
                    // A smaller scale number is more detailed. Example: choosing 1:500 where the
                    // area's suggestion is 1:1250 triggers this warning. It does not block
                    // creation.
                    if (req.Scale < ScaleTable.Suggest(ctx.BlueArea))
                        preview.Children.Add(Theme.Warn("קנה המידה מפורט מהמומלץ לשטח הזה (" + ScaleTable.Why(ctx.BlueArea) + ").", false));
                    // Creation stays disabled when the layout produced no sheets.
                    w.SetPrimary("צור " + req.Layout.Count + " מסגרות", req.Layout.Count > 0);
                };
            });
    }

    // ---------- גושים, חלקות וישויות ----------

    public static TaskWindow Parcel(Ctx ctx, ParcelRequest req, string? start = null)
    {
        // The "entity" branch has its own form. The "gush" branch edits block data. Any other
        // branch edits a parcel, and both of these share the block-number and suffix boxes.
        var t = Catalog.ByCommand("MVTPARCEL");
        return Window(ctx, t, "גושים, חלקות וישויות",
            "בדרך כלל המודד מביא את קובץ הגושים והחלקות. כאן משלימים או משרטטים בעצמך: גבול גוש בשכבה [1601], חלקה ב-[1602] ובלוק מספר החלקה ב-[1603]. וישויות נוספות (קו בניין, זיקת הנאה...) בשכבה שלהן.",
            start, (w, b) =>
            {
                req.Branch = b;
                if (b == "entity") { Entity(ctx, req, w); return; }

                // The block number is prefilled with the last one used, so consecutive parcels in
                // one block need no retyping.
                var lot = LtrBox(ctx.LastGush, w.Changed);
                var suf = LtrBox("", w.Changed);
                if (b == "gush")
                {
                    // The status segment maps index 0 to 6 and index 1 to 20, and starts on 20
                    // only if the request already holds 20.
                    var legal = Theme.Seg(["מוסדר (6)", "לא מוסדר (20)"], req.Status == 20 ? 1 : 0, i => { req.Status = i == 1 ? 20 : 6; });
                    var ana = new CheckBox { Content = "גבול אנליטי (ANALYTIC = 1)", IsChecked = req.Analytic };
                    ana.Checked += (_, _) => req.Analytic = true;
                    ana.Unchecked += (_, _) => req.Analytic = false;
                    w.Add(Theme.Section("הגוש", [
                        Theme.Row("מספר גוש", lot, 120),
                        Theme.Row("תוספת (100008/1)", suf, 120),
                        Theme.Row("סטטוס", legal, 120),
                        ana,
                        Theme.Note("בוחרים פוליליין סגור של גבול הגוש: הוא עובר לשכבה 1601, ובלוק 1601 נכנס במרכזו. LEGAL_AREA נשאר ריק כמו שהנוהל דורש. שטח לא מוסדר: סטטוס 20 וחלקה פיקטיבית 9990-9999."),
                    ]));
                    // The block number must be one or more digits; the suffix is not validated.
                    w.Check = () => Regex.IsMatch(lot.Text.Trim(), @"^\d+$") ? null : "מספר גוש: ספרות בלבד.";
                    w.Refresh = () =>
                    {
                        req.Lot = lot.Text.Trim();
                        req.Suffix = suf.Text.Trim();
                        w.SetPrimary("בחר גבול גוש");
                    };
                    return;
                }

                var pn = LtrBox("", w.Changed);
                var la = LtrBox("", w.Changed);
                w.Add(Theme.Section("החלקה", [
                    Theme.Row("מספר חלקה", pn, 120),
                    Theme.Row("מספר גוש", lot, 120),
                    Theme.Row("תוספת לגוש", suf, 120),
                    Theme.Row("שטח רשום (דונם, רשות)", la, 150),
                    Theme.Note("בוחרים פוליליין סגור של גבול החלקה: הוא עובר לשכבה 1602, ובלוק 1603 נכנס במרכזו בשכבה 1603."),
                ]));
                w.Check = () =>
                {
                    var p = pn.Text.Trim();
                    // The parcel number must be non-empty and all digits. The block number only
                    // has to be non-empty here, unlike the digit rule in the "gush" branch.
                    if (p.Length == 0 || !p.All(char.IsDigit)) return "מספר חלקה: ספרות בלבד.";
                    return lot.Text.Trim().Length > 0 ? null : "צריך את מספר הגוש.";
                };
                w.Refresh = () =>
                {
                    req.ParcelNo = pn.Text.Trim();
                    req.Lot = lot.Text.Trim();
                    req.Suffix = suf.Text.Trim();
                    // The registered area is passed through as typed text with no numeric check.
                    req.LegalArea = la.Text.Trim();
                    w.SetPrimary("בחר גבול חלקה");
                };
            });
    }

    /// <summary>ישות נוספת: בוחרים את השכבה מהרשמית, ואז את הקו בשרטוט.</summary>
    private static void Entity(Ctx ctx, ParcelRequest req, TaskWindow w)
    {
        // Lists only line and polygon layers of the entity file, grouped by kind and then sorted
        // by name. The `Tag` holds the layer name.
        var combo = new ComboBox();
        foreach (var l in Core.Catalog.LayersOf(FileKind.Entity).Where(l => l.Kind is LayerKind.Line or LayerKind.Polygon)
                                 .OrderBy(l => l.Kind).ThenBy(l => l.Name))
            combo.Items.Add(new ComboBoxItem
            {
                Content = l.Name + "   " + (l.Kind == LayerKind.Line ? "קו" : "פוליגון"),
                Tag = l.Name,
                FlowDirection = FlowDirection.LeftToRight,
            });
        // Reselects the request's previous layer, or falls back to the first listed layer.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag! == req.Layer) ?? combo.Items[0];
        combo.SelectionChanged += (_, _) => w.Changed();

        // Toggling the inset also calls `w.Changed`, because the note text depends on it.
        var inset = new CheckBox { Content = "להזיז 1 מ\"מ פנימה מגבול התא (קו שעל הגבול רושם גם את התא השכן ככפוף)", IsChecked = req.Inset };
        inset.Checked += (_, _) => { req.Inset = true; w.Changed(); };
        inset.Unchecked += (_, _) => { req.Inset = false; w.Changed(); };
        var note = Theme.Note("");

        w.Add(Theme.Section("הישות", [Theme.Row("שכבה", combo, 70), inset, note]));
        w.Refresh = () =>
        {
            req.Layer = (string)((ComboBoxItem)combo.SelectedItem!).Tag!;
            // A layer missing from the catalogue gives `isLine` false, so it is treated like a
            // polygon: the inset is disabled and the polygon note is shown.
            var layer = Core.Catalog.Layer(FileKind.Entity, req.Layer);
            bool isLine = layer?.Kind == LayerKind.Line;
            inset.IsEnabled = isLine;
            if (isLine)
                note.Text = req.Inset
                    ? "בוחרים פוליליין (למשל גבול תא), ואז לוחצים בצד הפנימי. נוצר עותק מקביל במרחק 1 מ\"מ בשכבה " + req.Layer + "; המקור לא זז."
                    : "בוחרים פוליליין: הוא עובר לשכבה " + req.Layer + ".";
            else
                note.Text = "בוחרים פוליליין סגור: הוא עובר לשכבה " + req.Layer + ". אין HATCH: המערכת צובעת לבד.";
            w.SetPrimary("בחר קו");
        };
    }

    // ---------- בדיקה ----------

    public static TaskWindow Check(Ctx ctx, CheckRequest req)
    {
        // This task has no start branch. The build callback ignores the branch and shows the file
        // table, the two options and a warning about stray entities.
        var t = Catalog.ByCommand("MVTCHECK");
        return Window(ctx, t, "בדיקה לפני הגשה",
            "אותן בדיקות שהשרת של מבא\"ת מריץ אחרי ההעלאה (ומחזיר תשובה אחרי יום), כאן על השרטוט החי. כל ממצא עם הסבר בעברית, נוסח השגיאה של השרת, זום לישות ותיקון כשהוא פשוט.",
            null, (w, b) =>
            {
                var att = new CheckBox { Content = "לבדוק גם את קבצי המודד המצורפים", IsChecked = req.Attached };
                // Checking attached files can only be enabled when the plan has a survey or parcel
                // file attached.
                att.IsEnabled = ctx.Plan.SurveyFile.Length > 0 || ctx.Plan.ParcelFile.Length > 0;
                att.Checked += (_, _) => req.Attached = true;
                att.Unchecked += (_, _) => req.Attached = false;
                var marks = new CheckBox { Content = "לסמן רווחים וחפיפות בשרטוט (שכבה _MVT_CHECK, לא נכנסת להגשה)", IsChecked = req.Marks };
                marks.Checked += (_, _) => req.Marks = true;
                marks.Unchecked += (_, _) => req.Marks = false;
                w.Add(Theme.Section("מה ייבדק", [FileTable(ctx), att, marks]));
                // Entities on layers that belong to no file are reported with their count as a
                // non-blocking warning.
                if (ctx.Loose > 0)
                    w.Add(Pad(Theme.Warn(ctx.Loose + " ישויות בשכבות שלא שייכות לאף קובץ (למשל 0 או שכבות עזר). הן לא ייכנסו להגשה ולא נבדקות.", false)));
                w.SetPrimary("בדוק");
                w.SetHelp("מה בודקים ומה לא", () => ctx.Help("check"));
            });
    }

    /// <summary>טבלת חמשת הקבצים: כמה ישויות ייכתבו לכל אחד.</summary>
    private static UIElement FileTable(Ctx ctx)
    {
        // One row per kind in `Files.Order`, showing the state on the left and the target file
        // name on the right.
        var grid = new StackPanel();
        foreach (var k in Files.Order)
        {
            // Only the survey and parcel kinds can have an attached file; every other kind uses an
            // empty path.
            string path = k switch { FileKind.Survey => ctx.Plan.SurveyFile, FileKind.Parcel => ctx.Plan.ParcelFile, _ => "" };
            int n = ctx.Counts.TryGetValue(k, out var c) ? c : 0;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Precedence is attached file, then entity count. With neither, Gvul and Plan are
            // flagged as mandatory and in error colour, and the other kinds are shown dimmed as
            // not included.
            string state = path.Length > 0 ? "קובץ המודד"
                         : n > 0 ? n + " ישויות"
                         : k is FileKind.Gvul or FileKind.Plan ? "ריק, חובה!" : "לא נכלל";
            var lb = Theme.Text(Ctx.FileTitle(k) + " · " + state, 12);
            // The title is recoloured only when the kind has neither entities nor an attachment,
            // which matches the last two states in the choice above.
            if (n == 0 && path.Length == 0) Theme.Fg(lb, k is FileKind.Gvul or FileKind.Plan ? "Error" : "Dim");
            if (path.Length > 0) lb.ToolTip = path;
            row.Children.Add(lb);
            // An attached file keeps its own name when that name matches `Package.NameRx`;
            // otherwise the name is generated from `ctx.FileBase`.
            var nmb = Theme.Fg(Theme.Ltr(path.Length > 0 && Package.NameRx.IsMatch(Path.GetFileName(path)) ? Path.GetFileName(path) : Files.FileName(k, ctx.FileBase), 12), "Dim");
            nmb.FontFamily = Theme.Mono;
            Grid.SetColumn(nmb, 1);
            row.Children.Add(nmb);
            grid.Children.Add(row);
        }
        return grid;
    }

    // ---------- ייצוא ----------

    /// <summary>ייצוא החמישה + ZIP שטוח: בדיקה רצה ראשונה, שם קובץ, מיקום, ואז קבצים.</summary>
    public static TaskWindow Export(Ctx ctx, ExportRequest req)
    {
        // Builds the destination fields, the file table preview and the last check result. `Check`
        // and the primary button stop export while errors remain, unless the user opts in.
        var t = Catalog.ByCommand("MVTEXPORT");
        return Window(ctx, t, "ייצוא להגשה",
            "כל קובץ נשמר לבד בגרסת AutoCAD 2004, בשם הנכון, ואז ZIP שטוח: בלי תיקיות, בלי סיסמה ובלי קבצים נוספים. הבדיקה רצה קודם.",
            null, (w, b) =>
            {
                var folder = new TextBox { Text = ctx.Plan.Folder };
                folder.TextChanged += (_, _) => w.Changed();
                // The name box starts from `ctx.FileBase`.
                var name = LtrBox(ctx.FileBase, () => w.Changed());
                w.Add(Theme.Section("לאן", [
                    Theme.Row("תיקייה", Theme.FileRow(folder, () => PickFolder(folder.Text), "עיון…"), 70),
                    Theme.Row("שם", name, 70)]));

                var files = new ContentControl();
                w.Add(Theme.Section("הקבצים", [files]));

                // The check result is read once when the window is built; later checks do not
                // update this window.
                var chk = ctx.LastCheck;
                // The override checkbox is added only when errors exist. Otherwise `req.Anyway`
                // keeps whatever value it already had.
                var go = new CheckBox { Content = "לייצא בכל זאת (לבדיקה, לא להגשה)", IsChecked = req.Anyway };
                go.Checked += (_, _) => { req.Anyway = true; w.Changed(); };
                go.Unchecked += (_, _) => { req.Anyway = false; w.Changed(); };
                var res = new StackPanel();
                res.Children.Add(Theme.Stats(
                    (chk.Errors.ToString(), "שגיאות", chk.Errors > 0 ? Theme.Tone.Error : Theme.Tone.Ok),
                    (chk.Warnings.ToString(), "אזהרות", chk.Warnings > 0 ? Theme.Tone.Warn : Theme.Tone.Plain),
                    (chk.Infos.ToString(), "הערות", Theme.Tone.Plain)));
                if (chk.Errors > 0)
                {
                    res.Children.Add(Theme.Warn("בבדיקה נמצאו " + chk.Errors.ToString() + " שגיאות. השרת יחזיר את התכנית עם אותן שגיאות. מומלץ לתקן קודם (בדיקה לפני הגשה).", true));
                    res.Children.Add(go);
                }
                else res.Children.Add(Theme.Fg(Theme.Text("הבדיקה עברה בלי שגיאות.", 12.5), "Ok"));
                w.Add(Theme.Section("בדיקה (רצה עכשיו)", [res]));

                w.Check = () =>
                {
                    if (folder.Text.Trim().Length == 0) return "בחר תיקייה.";
                    // The name must survive `Files.SafeName` unchanged apart from trimming. If it
                    // does not, the message offers the sanitised form as an example.
                    if (Files.SafeName(name.Text) != name.Text.Trim())
                        return "שם: רק אותיות לטיניות, ספרות, קו תחתון ומקף. למשל " + Files.SafeName(name.Text);
                    if (chk.Errors > 0 && !req.Anyway) return "יש שגיאות בבדיקה. תקן, או סמן «לייצא בכל זאת».";
                    return null;
                };
                w.Refresh = () =>
                {
                    // Surrounding quotes are stripped from the folder path, as with the survey
                    // paths.
                    req.Folder = folder.Text.Trim().Trim('"');
                    req.Name = name.Text.Trim();
                    // כמה ייכנסו להגשה, לפי מה שיש בפועל (כולל קובץ המודד אם צורף)
                    var sim = new Ctx { Plan = new PlanInfo { Number = req.Name, SurveyFile = ctx.Plan.SurveyFile, ParcelFile = ctx.Plan.ParcelFile }, Counts = ctx.Counts };
                    files.Content = new StackPanel { Children = { FileTable(sim), Theme.Note("ZIP: " + Files.SafeName(req.Name) + ".zip, הקבצים ישר בשורש. אחר כך מעלים אותו במסך «קליטת קבצי תשריט מצב מוצע» (SI120).") } };
                    // Counts files with entities, plus attached survey or parcel files, plus
                    // Gvul and Plan, which are always counted. With an empty drawing and no
                    // attachments this gives 2.
                    int n = Files.Order.Count(k => (ctx.Counts.TryGetValue(k, out var c) && c > 0) || (k == FileKind.Survey && ctx.Plan.SurveyFile.Length > 0) || (k == FileKind.Parcel && ctx.Plan.ParcelFile.Length > 0) || k == FileKind.Gvul || k == FileKind.Plan);
                    // Export is enabled when the last check had no errors or the user chose to
                    // export anyway.
                    w.SetPrimary("ייצא " + n + " קבצים + ZIP", chk.Errors == 0 || req.Anyway);
                };
            });
    }

    // ---------- אישור תיקון ----------

    public static TaskWindow Approve(bool dark, string ruleId, string what, int same, Action<Approval> chose)
    {
        // The rule's title is used as the heading when the rule is known; otherwise the raw rule
        // id is shown.
        Core.Catalog.RuleById.TryGetValue(ruleId, out var r);
        return TaskWindow.Simple(dark, null, "תיקון באישור", r?.Title ?? ruleId, null, null, w =>
        {
            w.Add(Theme.Section("מה ישתנה", [Theme.Text(what, 12.5), Theme.Note("בשרטוט: אדום = נמחק או מוחלף, ירוק = מה שיבוא במקומו.")]));
            // A bulk-approve button appears only when more than one fix of this kind is pending.
            // It reports `All` and closes at once.
            if (same > 1)
            {
                var all = new Button { Content = "אשר את כל ה-" + same + " מהסוג הזה", MinWidth = 0,
                                       HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(18, 0, 18, 4) };
                all.Click += (_, _) => { chose(Approval.All); w.Close(); };
                w.Add(all);
            }
            w.SetPrimary("אשר");
            // Accepting reports `Yes`. Skipping reports `Skip` and closes. Each path calls `chose`
            // once.
            w.Accept = () => chose(Approval.Yes);
            w.SetSecond("דלג", () => { chose(Approval.Skip); w.Close(); });
            w.SetCancel("עצור");
        });
    }

    // ---------- דו"ח כללי + הודעה ----------

    public static TaskWindow Report(Ctx ctx, string task, string heading, string? anim, string explain,
        (string value, string label, Theme.Tone tone)[] stats, string? listTitle,
        IEnumerable<string>? list, string? warn, string? secondText = null, Action? second = null) =>
        TaskWindow.Simple(ctx.Dark, ctx.AnimDir, task, heading, explain, anim, w =>
        {
            // The warning slot is null when there is no warning text.
            w.Add(Theme.Section("התוצאה", [Theme.Stats(stats), warn == null ? null : Theme.Warn(warn, false)]));
            // A null list is treated as empty. At most eight items are shown, followed by a dimmed
            // "and N more" line, so 10 items show 8 plus "2".
            var items = (list ?? []).ToList();
            if (items.Count > 0)
            {
                var sp = new StackPanel();
                foreach (var s in items.Take(8)) sp.Children.Add(Theme.Text("• " + s, 12));
                if (items.Count > 8) sp.Children.Add(Theme.Fg(Theme.Text("ועוד " + (items.Count - 8), 12), "Dim"));
                w.Add(Theme.Section(listTitle, [sp]));
            }
            w.SetPrimary("סגור");
            w.SetCancel(null);
            // The second button runs the caller's action first and then closes through `CloseOk`.
            if (secondText != null) w.SetSecond(secondText, () => { second?.Invoke(); w.CloseOk(); });
        });

    /// <summary>הודעה פשוטה ממבא"ת.</summary>
    public static TaskWindow Message(bool dark, string text) =>
        TaskWindow.Simple(dark, null, "הודעה", "מבא\"ת", null, null, w =>
        {
            // A single message text under the fixed title, with only an OK button; the cancel
            // button is given null.
            w.Add(Theme.Section(null, [Theme.Text(text, 13.5)]));
            w.SetPrimary("אישור");
            w.SetCancel(null);
        });

    // ---------- ברוכים הבאים ----------

    /// <summary>ברוכים הבאים: אפשרות «אל תציג שוב» וקישור למדריך באתר.</summary>
    public static TaskWindow Intro(bool dark, string animDir, Action<string> openUrl, Action<bool> dontShowAgain) =>
        TaskWindow.Simple(dark, animDir, "ברוכים הבאים", "מבא\"ת: תכנית מוכנה להגשה, מתוך השרטוט",
            "הכלי מוביל אותך צעד אחר צעד, מהשרטוט ועד קובץ ה-ZIP למערכת מבא\"ת.",
            "hub", w =>
            {
                // Static bullet list describing the tool's steps.
                var sp = new StackPanel();
                foreach (var l in new[] {
                    "הקמת תכנית: השכבות והבלוקים הרשמיים נטענים לשרטוט.",
                    "קו כחול, תאי שטח עם ייעוד ומספר, ומסגרות הדפסה.",
                    "גושים וחלקות, מתוך קובץ המודד או בשרטוט.",
                    "בדיקה לפני ההגשה, כמו בשרת, עם תיקון בלחיצה אחת.",
                    "ייצוא חמשת הקבצים ו-ZIP מוכן להעלאה."})
                    sp.Children.Add(Theme.Text("• " + l, 13));
                w.Add(Theme.Section("מה הכלי נותן", [sp]));
                var box = new CheckBox { Content = "אל תציג לי שוב", Margin = new Thickness(16, 0, 16, 12) };
                w.Add(box);
                // Runs on every close, however the window is closed. It passes true only when the
                // box is checked, since `IsChecked` is nullable.
                w.Closed += (_, _) => dontShowAgain?.Invoke(box.IsChecked == true);
                // The help link goes through the caller's URL opener; nothing happens when that
                // opener is null.
                w.SetHelp("מדריך מלא באתר", () => openUrl?.Invoke("https://plugins.example/mvat"));
                w.SetPrimary("פתח את מבא\"ת");
                w.SetCancel(null);
            });

    // ---------- דיאלוגים של קבצים ----------

    private static string? OpenFile(string filter, string current)
    {
        // A .NET open-file dialog filtered by the given pattern. It returns the chosen path, or
        // null when cancelled.
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        // Starts in the folder of the current path when that folder exists. Any exception from
        // parsing a malformed path is ignored and the dialog opens in its default location.
        try { var dir = Path.GetDirectoryName(current); if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) d.InitialDirectory = dir; } catch { }
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>
    /// A Windows Forms folder dialog, disposed by `using`. It returns the chosen folder, or null
    /// when the user cancels; a null starting path becomes empty.
    /// </summary>
    private static string? PickFolder(string current)
    {
        using var d = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = current ?? "" };
        return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
    }
}
