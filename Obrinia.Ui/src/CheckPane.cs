/*
 * Shows check findings as a foldable list, grouped first by file and then by rule, under a header
 * with counts and recheck and clear buttons. Load stores the rows, chooses which cards start open
 * and calls Build, which lays out the whole pane. Fill redraws only the card list, so folding a
 * card leaves the header alone. The pane changes nothing itself: showing, fixing, fixing all,
 * rechecking and clearing are raised as events for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obrinia.Core;

namespace Obrinia.Ui;

/// <summary>
/// One row of the check list: the finding itself plus whether there is a fix, and whether the fix
/// asks first.
/// </summary>
public sealed class CheckRow
{
    /// <summary>
    /// Must be set before File or the pane reads it. The pane reads Severity, RuleId, Message,
    /// Handle and X from it.
    /// </summary>
    public Finding Finding = null!;
    public bool Fixable;
    /// <summary>
    /// Only changes labels: the fix button's text and tooltip, and the fix-all label, which reads
    /// Ask from the card's first row.
    /// </summary>
    public bool Ask;

    public string File => Finding.File;
}

/// <summary>
/// The check and fix panel: the checklist grouped by file and by rule, each group folding open on
/// a click, a show button per finding, fix buttons where a fix exists, and recheck and clear
/// buttons at the top.
/// </summary>
public sealed class CheckPane : UserControl
{
    /// <summary>
    /// One panel reused by every Build and refilled by Fill, so it has to be detached from its old
    /// ScrollViewer before a new one takes it.
    /// </summary>
    readonly StackPanel list = new();
    /// <summary>
    /// Keys of expanded cards, in the form file + "|" + rule id. Load and Card must build them the
    /// same way, or no card opens.
    /// </summary>
    readonly HashSet<string> open = new();
    bool dark;

    List<CheckRow> rows = new();
    string title = "", note = "";

    /// <summary>
    /// Retheme also builds the layout, so the pane can be shown right after construction, with the
    /// placeholder title that an empty title gets.
    /// </summary>
    public CheckPane(bool dark) { Retheme(dark); }

    public void Retheme(bool dark)
    {
        this.dark = dark;
        Theme.Apply(this, dark);
        Build();
    }

    public event Action<CheckRow>? Show;
    public event Action<CheckRow>? Fix;
    /// <summary>
    /// Carries only the rule id, not the file.
    /// </summary>
    public event Action<string>? FixAll;
    public event Action? Recheck;
    public event Action? Clear;

    public void Load(List<CheckRow> rows, string title, string note)
    {
        this.rows = rows ?? new List<CheckRow>();
        this.title = title ?? "";
        this.note = note ?? "";
        // Fold state from an earlier load is dropped. The first three error groups then start
        // open, in the order their first row appears in rows.
        open.Clear();
        foreach (var g in this.rows.Where(r => r.Finding.Severity == Severity.Error)
                                   .GroupBy(r => r.File + "|" + r.Finding.RuleId).Take(3))
            open.Add(g.Key);
        Build();
    }

    void Build()
    {
        var root = new DockPanel();

        var head = new StackPanel { Margin = new Thickness(10, 10, 10, 6) };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        head.Children.Add(new TextBlock
        {
            Text = title.Length > 0 ? title : "עוד לא נבדק",
            FontWeight = FontWeights.SemiBold, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
        });
        if (note.Length > 0)
        {
            var nt = Theme.Note(note); nt.Margin = new Thickness(0, 2, 0, 6);
            head.Children.Add(nt);
        }

        // Anything that is neither an error nor a warning counts as a note: 5 rows with 2 errors
        // and 1 warning show 2 notes.
        int err = rows.Count(r => r.Finding.Severity == Severity.Error);
        int warn = rows.Count(r => r.Finding.Severity == Severity.Warning);
        int info = rows.Count - err - warn;
        var counts = Theme.Stats(("" + err, "שגיאות", err > 0 ? Theme.Tone.Error : Theme.Tone.Ok),
                                 ("" + warn, "אזהרות", warn > 0 ? Theme.Tone.Warn : Theme.Tone.Plain),
                                 ("" + info, "הערות", Theme.Tone.Plain));
        counts.Margin = new Thickness(0, 4, -8, 8);
        head.Children.Add(counts);

        var actions = new WrapPanel();
        var recheck = Theme.Styled(new Button { Content = "בדוק שוב", MinWidth = 0, Margin = new Thickness(0, 0, 6, 0) }, "Primary");
        recheck.Click += (_, __) => Recheck?.Invoke();
        var clear = new Button { Content = "נקה סימונים", MinWidth = 0, ToolTip = "מוחק את סימוני הרווחים והחפיפות (שכבה _MVT_CHECK)" };
        clear.Click += (_, __) => Clear?.Invoke();
        actions.Children.Add(recheck);
        actions.Children.Add(clear);
        head.Children.Add(actions);

        // An empty title is taken to mean nothing has been checked yet, so the all-clear line
        // appears only after a Load with a title and no rows.
        if (rows.Count == 0 && title.Length > 0)
        {
            var ok = Theme.Fg(Theme.Text("אין ממצאים. התכנית עוברת את כל הבדיקות שאפשר לבצע לפני ההעלאה.", 12.5), "Ok");
            ok.Margin = new Thickness(0, 10, 0, 0);
            head.Children.Add(ok);
        }

        // A WPF element may have only one logical parent. Without clearing the old ScrollViewer's
        // content, assigning list below would throw.
        var parent = list.Parent as ScrollViewer;
        if (parent != null) parent.Content = null;
        root.Children.Add(new ScrollViewer
        {
            Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        Content = root;
        Fill();
    }

    void Fill()
    {
        list.Children.Clear();
        // Files are ordered by their lowest Severity value, then by name. Rules inside a file are
        // ordered by the severity of their first row, then by rule id.
        var byFile = rows.GroupBy(r => r.File).OrderBy(g => g.Min(r => (int) r.Finding.Severity)).ThenBy(g => g.Key);
        foreach (var file in byFile)
        {
            var fileHead = Theme.Fg(new TextBlock
            {
                Text = file.Key, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(12, 8, 12, 4),
            }, "Dim");
            list.Children.Add(fileHead);
            foreach (var rule in file.GroupBy(r => r.Finding.RuleId)
                                     .OrderBy(g => g.First().Finding.Severity).ThenBy(g => g.Key))
                list.Children.Add(Card(file.Key + "|" + rule.Key, rule.ToList()));
        }
    }

    FrameworkElement Card(string key, List<CheckRow> items)
    {
        Finding f0 = items[0].Finding;
        // A rule missing from the table leaves info null. The card then takes the first finding's
        // message as its title and shows no server text.
        Obrinia.Core.Catalog.RuleById.TryGetValue(f0.RuleId, out RuleInfo? info);
        var card = new StackPanel();

        var head = new Grid { Cursor = Cursors.Hand, Background = Brushes.Transparent };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = new TextBlock { Text = "●", FontSize = 10, Margin = new Thickness(0, 3, 6, 0) };
        Theme.Fg(dot, f0.Severity == Severity.Error ? "Error" : f0.Severity == Severity.Warning ? "Warn" : "Dim");
        head.Children.Add(dot);
        // A count is appended only when the card holds more than one finding.
        var title = new TextBlock
        {
            Text = (info?.Title ?? f0.Message) + (items.Count > 1 ? "  (" + items.Count + ")" : ""),
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        var rule = Theme.Fg(Theme.Ltr(f0.RuleId, 10.5), "Dim");
        rule.FontFamily = Theme.Mono;
        rule.Margin = new Thickness(6, 2, 0, 0);
        Grid.SetColumn(rule, 2);
        head.Children.Add(rule);
        card.Children.Add(head);

        if (!string.IsNullOrEmpty(info?.OfficialError))
        {
            var off = Theme.Fg(Theme.Text("בדו\"ח השרת: «" + info!.OfficialError + "»", 11.5), "Dim");
            off.Margin = new Thickness(16, 2, 0, 0);
            card.Children.Add(off);
        }

        if (open.Contains(key))
        {
            var body = new StackPanel { Margin = new Thickness(16, 6, 0, 0) };
            // At most 30 findings are listed. With 45, the first 30 rows are shown, followed by a
            // note for the other 15.
            foreach (CheckRow r in items.Take(30)) body.Children.Add(Item(r, info));
            if (items.Count > 30) body.Children.Add(Theme.Note("ועוד " + (items.Count - 30)));
            // The fix-all button appears only on cards with two or more findings, at least one of
            // them fixable, and its count covers the fixable ones only.
            if (items.Count > 1 && items.Any(r => r.Fixable))
            {
                var all = Theme.Styled(new Button
                {
                    Content = "תקן הכל (" + items.Count(r => r.Fixable) + (items[0].Ask ? ", באישור" : "") + ")",
                    MinWidth = 0, Height = 26, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                }, "Primary");
                all.Click += (_, __) => FixAll?.Invoke(f0.RuleId);
                body.Children.Add(all);
            }
            card.Children.Add(body);
        }

        // Remove returns false when the key was absent, so one click toggles the card. Fill then
        // rebuilds every card so the new state shows.
        head.MouseLeftButtonUp += (_, __) => { if (!open.Remove(key)) open.Add(key); Fill(); };
        var b = new Border { Child = card };
        return Theme.Styled(b, "Card");
    }

    FrameworkElement Item(CheckRow r, RuleInfo? info)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        string what = r.Finding.Message;
        // Drops a leading copy of the rule title already shown on the card: with the title
        // "Overlap", "Overlap. cells 3 and 4" becomes "cells 3 and 4".
        if (info != null && what.StartsWith(info.Title)) what = what.Substring(info.Title.Length).TrimStart('.', ' ');
        // If nothing is left, the entity handle is shown instead, or a whole-file text when there
        // is no handle.
        if (what.Length == 0) what = r.Finding.Handle.Length > 0 ? "ישות #" + r.Finding.Handle : "בכל הקובץ";
        var text = new TextBlock { Text = what, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(text);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        // A finding has a place to zoom to when it names an entity or has an X coordinate. Only
        // then are the show button and the clickable text offered.
        bool hasPlace = r.Finding.Handle.Length > 0 || r.Finding.X.HasValue;
        if (hasPlace)
        {
            var show = new Button { Content = "הצג", MinWidth = 0, Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 0) };
            show.Click += (_, __) => Show?.Invoke(r);
            btns.Children.Add(show);
        }
        if (r.Fixable)
        {
            var fix = Theme.Styled(new Button
            {
                Content = r.Ask ? "תקן (באישור)" : "תקן",
                ToolTip = r.Ask ? "משנה את השרטוט: מוצג קודם באדום/ירוק ומחכה לאישור" : null,
                MinWidth = 0, Height = 24, Padding = new Thickness(8, 0, 8, 0),
            }, "Primary");
            fix.Click += (_, __) => Fix?.Invoke(r);
            btns.Children.Add(fix);
        }
        Grid.SetColumn(btns, 1);
        grid.Children.Add(btns);

        if (hasPlace)
        {
            text.Cursor = Cursors.Hand;
            text.MouseLeftButtonUp += (_, __) => Show?.Invoke(r);
        }
        return grid;
    }
}
