/*
 * A WPF pane that turns a HubState snapshot into a command hub and reports what the user picks
 * without running anything itself. Build recreates the whole tree: a plan summary button, the
 * search box, the guide/expert switch and, in guided mode, an illustration, step strip and guide
 * note. It then calls Fill, which fills the scrollable list with either every Catalog task as a
 * card or the Catalog.Search hits as flat branch buttons. The search box, its hint, the list and
 * the set of expanded cards are long-lived fields kept across rebuilds. Choices leave through Run,
 * ModeChanged and Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Obrinia.Ui;

/// <summary>
/// State of the plan: what the drafter has done so far.
/// </summary>
public sealed class HubState
{
    public string Plan = "";
    public int Scale = 500;
    public int Cells, Frames;
    /// <summary>
    /// Errors of -1 means the plan has not been checked yet; the summary line and Next both treat
    /// it differently from 0.
    /// </summary>
    public int Errors = -1, Warnings;
    /// <summary>
    /// SetUp and Blue gate the first two steps of Next; Expert selects the layout and how cards
    /// respond to clicks.
    /// </summary>
    public bool Expert, SetUp, Blue;

    /// <summary>Index of the next logical step, 0..5.</summary>
    public int Next => !SetUp ? 0
        : !Blue ? 1
        : Cells == 0 ? 2
        : Frames == 0 ? 3
        : Errors == 0 ? 5 : 4;
}

/// <summary>
/// The command hub: a searchable list of command cards, each offering its sub-commands.
/// In guided mode a step strip and a short guide at the top point at the next step;
/// the full command list is always on hand and searchable in place.
/// </summary>
public sealed class HubPane : UserControl
{
    /// <summary>
    /// Carries a command name and a branch key; the key is null when a whole task or the plan
    /// button is chosen.
    /// </summary>
    public event Action<string, string?>? Run;
    public event Action<bool>? ModeChanged;
    public event Action<Exception>? Failed;

    private readonly string animDir;
    private HubState state;
    private readonly TextBox search = new();
    private readonly StackPanel list = new();
    private readonly TextBlock hint = new()
    {
        Text = "חיפוש פעולה… (ייעוד, מסגרת, גוש)", FontSize = 12,
        Margin = new Thickness(18, 0, 18, 8), VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };
    /// <summary>
    /// Commands of cards the user expanded in expert mode; it survives Build and Fill because it is
    /// a field, not rebuilt state.
    /// </summary>
    private readonly HashSet<string> open = new();
    private bool dark;

    public HubPane(bool dark, string animDir, HubState state)
    {
        this.animDir = animDir;
        // A null state becomes a default one, so Next starts at 0 and the summary asks for plan
        // setup.
        this.state = state ?? new HubState();
        // Typing refills only the list; the header and mode switch stay as built.
        search.TextChanged += (_, _) =>
        {
            Fill();
            hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Enter runs the first hit whose branch is available; with no such hit the default
            // result has a null Task, so nothing is raised.
            var first = Catalog.Search(search.Text).FirstOrDefault(x => !x.Branch.Soon);
            if (first.Task is not null) Run?.Invoke(first.Task.Command, first.Branch.Key);
        };
        // Retheme ends in Build, so the constructor produces the first complete layout.
        Retheme(dark);
    }

    public void Retheme(bool dark)
    {
        this.dark = dark;
        Theme.Apply(this, dark);
        Build();
    }

    public void Update(HubState s)
    {
        // A null argument keeps the previous state and only rebuilds.
        state = s ?? state;
        Build();
    }

    private void Build()
    {
        // the search box and its placeholder are reused between rebuilds (the header
        // above changes with the plan state) — they must leave their old place first
        (search.Parent as Panel)?.Children.Remove(search);
        (hint.Parent as Panel)?.Children.Remove(hint);
        // The list can sit in only one ScrollViewer, so it is detached here before the new viewer
        // below takes it.
        if (list.Parent is ScrollViewer oldScroll) oldScroll.Content = null;

        // With LastChildFill the scroll viewer, added last, takes the height left under the docked
        // header.
        var stack = new DockPanel { LastChildFill = true };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        stack.Children.Add(header);

        // the guided mode shows the illustration above the plan header
        if (!state.Expert)
        {
            // When no hub image is found the guided header simply starts with the plan button.
            var png = Theme.Png(animDir, "hub");
            if (png is not null)
            {
                // Left-to-right flow keeps the image from being mirrored when the pane itself
                // flows right to left.
                var wrap = new Grid { FlowDirection = FlowDirection.LeftToRight };
                wrap.SetResourceReference(Panel.BackgroundProperty, "Canvas");
                wrap.Children.Add(new Image { Source = png, Stretch = Stretch.Uniform });
                header.Children.Add(wrap);
            }
        }

        var plan = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Height = double.NaN,
            Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(10, 10, 10, 8),
            ToolTip = "פרטי התכנית (MVTPLAN)",
        };
        var pc = new StackPanel();
        pc.Children.Add(new TextBlock
        {
            Text = state.SetUp ? "תכנית " + (state.Plan.Length > 0 ? state.Plan : "ללא מספר") : "השרטוט עוד לא מוגדר כתכנית",
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var psub = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        // Scale 1250 is shown as 1:1,250 with the current culture's separator; Errors of -1 shows
        // the not-checked text, 0 the passed text, 3 shows the count.
        psub.Text = state.SetUp
            ? $"1:{state.Scale:#,0} · {state.Cells} תאי שטח · {state.Frames} מסגרות · " +
              (state.Errors < 0 ? "עוד לא נבדק" : state.Errors == 0 ? "הבדיקה עברה" : state.Errors + " שגיאות")
            : "מתחילים ב«הגדרת תכנית»";
        // The error brush is used only for a positive error count, including during setup.
        Theme.Fg(psub, state.Errors > 0 ? "Error" : "Dim");
        pc.Children.Add(psub);
        plan.Content = pc;
        // The plan button is new on every Build, so this handler never stacks, unlike the search
        // handlers attached once in the constructor.
        plan.Click += (_, _) => Run?.Invoke("MVTPLAN", null);
        header.Children.Add(plan);

        search.Margin = new Thickness(10, 0, 10, 8);
        search.ToolTip = "חיפוש פעולה, למשל: ייעוד, מסגרת, גוש";
        var searchGrid = new Grid();
        searchGrid.Children.Add(search);
        Theme.Fg(hint, "Dim");
        hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hint ignores hit testing, so clicks on it reach the text box underneath.
        searchGrid.Children.Add(hint); // an overlay placeholder — it must not cover the box
        header.Children.Add(searchGrid);

        // The callback writes Expert into the shared state object, reports it, then queues Build
        // on the dispatcher so the rebuild runs after this handler returns; an exception there has
        // no caller to reach, so it is passed to Failed.
        var modeSw = Theme.Seg(new[] { "מצב מדריך", "מצב מומחה" }, state.Expert ? 1 : 0, i =>
        {
            state.Expert = i == 1;
            ModeChanged?.Invoke(state.Expert);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { Build(); }
                catch (Exception ex) { Failed?.Invoke(ex); }
            }));
        });
        modeSw.Margin = new Thickness(10, 0, 10, 6);
        header.Children.Add(modeSw);

        if (!state.Expert)
        {
            // the guided path as a strip
            var rail = new WrapPanel { Margin = new Thickness(10, 0, 10, 8) };
            var steps = new[] { "תכנית", "קו כחול", "תאים", "מסגרות", "בדיקה", "ייצוא" };
            // With SetUp and Blue true, Cells 4 and Frames 0, n is 3: the first three steps use
            // the Text brush, the fourth is accented and bold, and the last two are dim.
            int n = state.Next;
            for (int i = 0; i < steps.Length; i++)
            {
                var t = new TextBlock { Text = $"{i + 1} {steps[i]}", FontSize = 12, Margin = new Thickness(0, 0, 4, 0) };
                Theme.Fg(t, i == n ? "Accent" : i < n ? "Text" : "Dim");
                if (i == n) t.FontWeight = FontWeights.SemiBold;
                rail.Children.Add(t);
                // Separators go only between steps, five for six steps.
                if (i < steps.Length - 1)
                    rail.Children.Add(Theme.Fg(new TextBlock { Text = "‹", FontSize = 12, Margin = new Thickness(0, 0, 4, 0) }, "Dim"));
            }
            header.Children.Add(rail);

            // The six entries are indexed by n. Entry 4 is reached both with Errors -1 and with a
            // positive count, so its text switches on Errors above 0.
            var guide = Theme.Note(new[]
            {
                "מתחילים בהגדרת התכנית: מספר, קנה מידה, והשכבות והבלוקים הרשמיים נטענים לשרטוט.",
                "הצעד הבא: הקו הכחול. בוחרים פוליליין סגור או משרטטים חדש.",
                "הקו הכחול מוכן. עכשיו מחלקים אותו לתאי שטח, לכל תא ייעוד ומספר.",
                "יש תאי שטח. הצעד הבא: מסגרות הדפסה שמכסות את הקו הכחול.",
                state.Errors > 0 ? "בבדיקה האחרונה נמצאו שגיאות. פותחים את הבדיקה ומתקנים." : "הכל מוכן לבדיקה: כל בדיקות השרת רצות כאן, לפני ההעלאה.",
                "הבדיקה עברה. אפשר לייצא את הקבצים ואת ה-ZIP להגשה.",
            }[n]);
            guide.Margin = new Thickness(10, 0, 10, 8);
            header.Children.Add(guide);
        }

        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        stack.Children.Add(scroll);
        Content = stack;
        Fill();
    }

    /// <summary>Everything, filtered by the search box, grouped per task.</summary>
    private void Fill()
    {
        list.Children.Clear();
        // A query of only spaces trims to empty and shows the full catalog.
        var query = search.Text.Trim();
        if (query.Length > 0)
        {
            var hits = Catalog.Search(query);
            if (hits.Count == 0)
            {
                var none = Theme.Note("לא נמצאה פעולה כזאת. נסה מילה אחרת.");
                none.Margin = new Thickness(12, 4, 12, 0);
                list.Children.Add(none);
                return;
            }
            // Hits from different tasks share one list, so each label is prefixed with its task
            // title.
            foreach (var h in hits) list.Children.Add(BranchButton(h.Task, h.Branch, true));
            return;
        }
        foreach (var t in Catalog.All) list.Children.Add(Card(t));
    }

    private UIElement Card(TaskDef t)
    {
        // Cards marked Soon never expand. Guided mode expands all others; expert mode expands only
        // those listed in open.
        bool expanded = !t.Soon && (!state.Expert || open.Contains(t.Command));
        var sp = new StackPanel();
        var head = new Grid { Cursor = Cursors.Hand, Background = Brushes.Transparent };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(new TextBlock { Text = $"{t.No}. {t.Title}", FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
        if (t.Soon)
        {
            var chip = Theme.Chip("בקרוב");
            chip.Margin = new Thickness(8, 0, 0, 0);
            left.Children.Add(chip);
        }
        head.Children.Add(left);
        var cmd = Theme.Fg(Theme.Ltr(t.Command, 10.5), "Dim");
        cmd.FontFamily = Theme.Mono;
        cmd.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cmd, 1);
        head.Children.Add(cmd);
        sp.Children.Add(head);
        var sum = Theme.Fg(Theme.Text(t.Summary, 11.5, false), "Dim");
        sum.Margin = new Thickness(0, 2, 0, 0);
        sp.Children.Add(sum);
        if (expanded)
        {
            var subs = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var b in t.Branches) subs.Children.Add(BranchButton(t, b, false));
            sp.Children.Add(subs);
        }

        var wrapped = new Border { Child = sp, Opacity = t.Soon ? 0.6 : 1.0 };
        var card = Theme.Styled(wrapped, "Card");
        head.MouseLeftButtonUp += (_, _) =>
        {
            // Guided clicks run the task with no branch; expert clicks toggle membership in open,
            // and Remove failing means it was closed. Fill redraws just the list, leaving the
            // header alone.
            if (t.Soon) return;
            if (state.Expert)
            {
                if (!open.Remove(t.Command)) open.Add(t.Command);
                Fill();
            }
            else Run?.Invoke(t.Command, null);
        };
        return card;
    }

    private UIElement BranchButton(TaskDef t, BranchDef b, bool withTask)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(new TextBlock { Text = withTask ? t.Title + " › " + b.Title : b.Title, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12.5 });
        // A branch marked Soon shows a chip instead of its shortcut and is disabled below, so its
        // Click cannot raise Run.
        FrameworkElement tail = b.Soon
            ? Theme.Chip("בקרוב")
            : Theme.Key(b.Shortcut.ToString(), 10.5);
        Grid.SetColumn(tail, 1);
        g.Children.Add(tail);
        var bt = new Button
        {
            Content = g, HorizontalContentAlignment = HorizontalAlignment.Stretch, Height = 28,
            Padding = new Thickness(10, 0, 8, 0),
            Margin = withTask ? new Thickness(10, 0, 10, 6) : new Thickness(0, 0, 0, 4),
        };
        bt.IsEnabled = !b.Soon;
        bt.SetResourceReference(Control.BackgroundProperty, "Field");
        bt.Click += (_, _) => Run?.Invoke(t.Command, b.Key);
        return bt;
    }
}
