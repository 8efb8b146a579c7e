/*
 * A WPF window that hosts one task, optionally split into branches the user picks by clicking a
 * radio button or pressing its letter. The constructor builds a fixed layout: a picture or looping
 * video header, a heading, a branch row, a fields panel, an error line and a footer of buttons. It
 * then selects a starting branch. Each branch switch goes through Show, which clears the fields
 * and every per-branch hook and hands the window to the caller's buildBranch delegate; the
 * delegate fills the window through Add, the Set methods and the public hooks. The primary button
 * runs Check and shows any text it returns; otherwise it runs Accept, sets Ok and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Obrinia.Ui;

public sealed class TaskWindow : Window
{
    /// <summary>
    /// Shared by every window: when true, StartMedia never creates a video, so only the still image
    /// shows.
    /// </summary>
    public static bool NoMedia = false;

    // A window never outgrows the user's screen: past this height its content scrolls.
    public static double MaxScroll = Math.Max(420, SystemParameters.WorkArea.Height - 130);

    /// <summary>
    /// Key of the branch being shown. Show sets it before buildBranch runs, so the builder can read
    /// it; it is null when no branch was chosen.
    /// </summary>
    public string? Branch { get; private set; }
    /// <summary>
    /// Becomes true only after Press passes Check, or through CloseOk; the second button clears it,
    /// and cancel or Esc close the window without changing it.
    /// </summary>
    public bool Ok { get; private set; }

    /// <summary>
    /// Per-branch hooks that buildBranch assigns. Show nulls all four before each build, so a hook
    /// from the previous branch never runs on the next one. Check returns an error text or null,
    /// and Accept runs just before a successful close.
    /// </summary>
    public Action? Refresh;
    public Func<string?>? Check;
    public Action? Accept;
    public Action? Second;
    /// <summary>
    /// Unlike the public hooks, Show does not clear this; it only hides the help button, which
    /// stays hidden until SetHelp runs again.
    /// </summary>
    private Action? helpOpen;

    private readonly string? animDir;
    /// <summary>
    /// The still image and, once created, a MediaElement are stacked in this grid. The video starts
    /// fully transparent, so the still stays visible until the media opens.
    /// </summary>
    private readonly Grid header = new() { Height = 250 };
    private readonly Image still = new() { Stretch = Stretch.Uniform };
    private MediaElement? media;
    /// <summary>
    /// Id now shown in the header; SetAnim compares against it to skip reloading the same picture.
    /// </summary>
    private string? anim;
    private readonly StackPanel branchArea = new();
    private readonly StackPanel fields = new();
    private readonly TextBlock error = new()
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(16, 0, 16, 10),
        Visibility = Visibility.Collapsed,
    };
    private readonly List<RadioButton> branchButtons = new();
    private readonly Button primary;
    private readonly Button cancel;
    private readonly Button help;
    private readonly Button second;
    private readonly IList<BranchDef> branches;
    private readonly Action<TaskWindow, string> buildBranch;
    /// <summary>
    /// Used by Show when the chosen branch has no Anim of its own.
    /// </summary>
    private readonly string? defaultAnim;

    public TaskWindow(bool dark, string? animDir, string task,
        string heading, string? explain, string? anim,
        IList<BranchDef>? branches, string? start,
        Action<TaskWindow, string> buildBranch)
    {
        this.animDir = animDir;
        // A null list becomes empty, so Count and the lookups in Show and OnKey need no null
        // checks.
        this.branches = branches ?? System.Array.Empty<BranchDef>();
        this.buildBranch = buildBranch;
        defaultAnim = anim;
        Theme.Apply(this, dark);
        Title = "מבא\"ת · " + task;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new DockPanel { Width = 540 };

        // --- body: header picture + top text + branch + fields ---
        var body = new StackPanel();
        header.SetResourceReference(Panel.BackgroundProperty, "Canvas");
        header.FlowDirection = FlowDirection.LeftToRight;   // never mirrored
        header.Children.Add(still);
        body.Children.Add(header);
        // SetAnim makes the header visible again if a branch later brings its own id.
        if (anim is null) header.Visibility = Visibility.Collapsed;

        var top = new StackPanel { Margin = new Thickness(18, 14, 18, 12) };
        top.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 18, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
        });
        if (!string.IsNullOrEmpty(explain))
            top.Children.Add(Theme.Fg(Theme.Rich(explain, 12.5), "Dim"));
        var topBorder = new Border
        {
            Child = top, BorderThickness = new Thickness(0, 0, 0, 1),
        };
        topBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
        body.Children.Add(topBorder);

        var middle = new StackPanel { Margin = new Thickness(0, 16, 0, 4) };
        middle.Children.Add(branchArea);
        middle.Children.Add(fields);
        body.Children.Add(middle);

        Theme.Fg(error, "Error");
        body.Children.Add(error);

        // Caps the body at MaxScroll, for example 910 for a 1040-pixel work area, or the 420 floor
        // on a 500-pixel one.
        var scroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = MaxScroll,
        };

        // --- footer: help · cancel · second · primary ---
        var footer = new Grid { Margin = new Thickness(16, 12, 16, 16) };
        // Help sits in the first auto column, the star column pushes the button stack to the far
        // edge, and the stack goes in the third column.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        help = Theme.Styled(new Button { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed }, "Link");
        help.Click += (_, _) => helpOpen?.Invoke();
        footer.Children.Add(help);

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(right, 2);
        cancel = new Button
        {
            Content = "ביטול", IsCancel = true,
            Margin = new Thickness(0, 0, 6, 0),
        };
        cancel.Click += (_, _) => Close();
        second = new Button
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 6, 0),
        };
        // The second button does not close the window; the action it runs decides what happens
        // next.
        second.Click += (_, _) => { Ok = false; Second?.Invoke(); };
        primary = Theme.Styled(new Button { Content = "אישור" }, "Primary");
        primary.Click += (_, _) => Press();
        right.Children.Add(cancel);
        right.Children.Add(second);
        right.Children.Add(primary);
        footer.Children.Add(right);

        var sep = new Border
        {
            Child = footer,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        sep.SetResourceReference(Border.BorderBrushProperty, "Line");
        // The footer is added before the scroll viewer because the last DockPanel child fills the
        // space that remains above it.
        DockPanel.SetDock(sep, Dock.Bottom);
        panel.Children.Add(sep);
        panel.Children.Add(scroll);
        Content = panel;

        // With more than one branch, the branches sit side by side along the natural reading
        // direction — the first one on the right — one click each; never a dropdown.
        // With a single branch there is no choice to show at all.
        var visible = this.branches.Where(b => !b.Soon).ToList();
        // Soon branches count here too, so two branches with one of them Soon still show the row.
        if (this.branches.Count > 1)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, -6, -6) };
            foreach (var b in this.branches)
            {
                var label = new StackPanel { Orientation = Orientation.Horizontal };
                label.Children.Add(new TextBlock { Text = b.Title });
                var tag = new TextBlock
                {
                    Text = b.Soon ? "בקרוב" : b.Shortcut.ToString(), FontSize = 11, Opacity = 0.65,
                    Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                if (!b.Soon) { tag.FontFamily = Theme.Mono; tag.FlowDirection = FlowDirection.LeftToRight; }
                label.Children.Add(tag);
                var rb = Theme.Styled(new RadioButton
                {
                    Content = label, GroupName = "branch", IsEnabled = !b.Soon, Tag = b.Key,
                    ToolTip = b.Soon ? "יגיע בגרסה הבאה" : "קיצור: " + b.Shortcut,
                }, "Branch");
                // Every branch switch, including the initial one, goes through this handler into
                // Show.
                rb.Checked += (s, _) => Show((string)((RadioButton)s).Tag);
                branchButtons.Add(rb);
                row.Children.Add(rb);
            }
            branchArea.Children.Add(Theme.Section("מה תרצה לעשות?", row));
        }

        // The start key is used only if it names a branch that is not Soon; otherwise the first
        // such branch is used. If none exists, chosen is null and Show(null) runs.
        var chosen = visible.FirstOrDefault(b => b.Key == start) ?? visible.FirstOrDefault();
        // With buttons, checking one raises Checked, which calls Show. With no buttons (zero or
        // one branch), Show is called directly.
        if (chosen is not null && branchButtons.Count > 0)
            branchButtons.First(b => (string)b.Tag == chosen.Key).IsChecked = true;
        else Show(chosen?.Key);

        PreviewKeyDown += OnKey;
        // Video starts only after the window has loaded; SetAnim relies on this for ids set before
        // then.
        Loaded += (_, _) => StartMedia();
        Closed += (_, _) => { try { media?.Close(); } catch { } };
    }

    /// <summary>A window with one task and no branches to choose from.</summary>
    public static TaskWindow Simple(bool dark, string? animDir, string task, string heading,
        string? explain, string? anim, Action<TaskWindow> build)
        => new(dark, animDir, task, heading, explain, anim, null, null, (w, _) => build(w));

    /// <summary>
    /// The resets below return the footer to a bare OK and cancel before each build, so the builder
    /// only sets what its branch needs.
    /// </summary>
    private void Show(string? key)
    {
        Branch = key;
        fields.Children.Clear();
        Refresh = null; Check = null; Accept = null; Second = null;
        second.Visibility = Visibility.Collapsed;
        help.Visibility = Visibility.Collapsed;
        error.Visibility = Visibility.Collapsed;
        primary.IsEnabled = true;
        primary.Content = "אישור";
        SetCancel("ביטול");
        var def = branches.FirstOrDefault(b => b.Key == key);
        // SetAnim ignores null and the current id, so a branch with no anim and no default keeps
        // the previous picture.
        SetAnim(def?.Anim ?? defaultAnim);
        // The key is passed even when null, for example when there are no branches.
        buildBranch?.Invoke(this, key!);
        // Runs once after building so the buttons reflect the branch's initial state.
        Refresh?.Invoke();
    }

    public void Add(UIElement? e) { if (e is not null) fields.Children.Add(e); }

    public void SetPrimary(string text, bool enabled = true)
    { primary.Content = text; primary.IsEnabled = enabled; }

    /// <summary>
    /// Null hides the cancel button; Show makes it visible again on the next branch.
    /// </summary>
    public void SetCancel(string? text)
    {
        cancel.Content = text;
        cancel.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetSecond(string text, Action action)
    {
        second.Content = text; second.Visibility = Visibility.Visible; Second = action;
    }

    public void SetHelp(string text, Action open)
    {
        help.Content = new TextBlock { Text = text, FontSize = 11.5 };
        help.Visibility = Visibility.Visible;
        helpOpen = open;
    }

    public void ShowError(string? text)
    {
        error.Text = text;
        // Null or empty text hides the line.
        error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builders call this when input changes: it clears a stale error and reruns Refresh.
    /// </summary>
    public void Changed() { ShowError(null); Refresh?.Invoke(); }

    private void Press()
    {
        // With no Check set, every press is accepted.
        var err = Check?.Invoke();
        if (err is not null) { ShowError(err); return; }
        // Accept runs before Close so it can still read the fields.
        Accept?.Invoke();
        Ok = true;
        Close();
    }

    /// <summary>The task finished — close without showing an error.</summary>
    public void CloseOk() { Ok = true; Close(); }

    /// <summary>
    /// Esc always closes, even while a text box is being edited.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Esc closes. Enter presses the primary button — unless a text box, list or grid has
        // the keyboard, or another button has the focus.
        bool editing = Keyboard.FocusedElement is TextBox or ComboBox or DataGrid or DataGridCell;
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && !editing
            && (Keyboard.FocusedElement is not Button b || b == primary)
            && primary.IsEnabled)
        {
            Press();
            e.Handled = true;
            return;
        }
        // Bare letters jump to a branch — but only when no text box has the keyboard.
        if (editing || Keyboard.Modifiers != ModifierKeys.None) return;
        var ch = KeyChar(e.Key);
        // Only enabled buttons match, so Soon branches can never be reached by key.
        var rb = branchButtons.FirstOrDefault(b => b.IsEnabled
            && branches.First(x => x.Key == (string)b.Tag).Shortcut == ch);
        if (rb is not null) { rb.IsChecked = true; e.Handled = true; }
    }

    /// <summary>
    /// Key.A to Key.Z are consecutive, so Key.C gives 'A' + 2 = 'C'; any other key gives '\0'.
    /// Shortcuts therefore match only as uppercase letters.
    /// </summary>
    private static char KeyChar(Key k)
    {
        if (k >= Key.A && k <= Key.Z) return (char)('A' + (k - Key.A));
        return '\0';
    }

    /// <summary>
    /// Public so a builder can change the picture within a branch. The old video is removed and
    /// closed first; before load, StartMedia waits for the Loaded event.
    /// </summary>
    public void SetAnim(string? id)
    {
        if (id is null || id == anim) return;
        anim = id;
        header.Visibility = Visibility.Visible;
        still.Source = Theme.Png(animDir, id);
        if (media is not null)
        {
            header.Children.Remove(media);
            try { media.Close(); } catch { }
            media = null;
        }
        if (IsLoaded) StartMedia();
    }

    private void StartMedia()
    {
        // A non-null media means a video is already playing, so a second call does nothing.
        if (NoMedia || anim is null || media is not null || animDir is null) return;
        var path = System.IO.Path.Combine(animDir, anim + ".mp4");
        // A missing .mp4 leaves just the PNG still in place.
        if (!System.IO.File.Exists(path)) return;
        try
        {
            // Manual behaviors make playback start only on Play, which lets MediaEnded rewind and
            // replay for an endless muted loop.
            var m = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                IsMuted = true,
                Stretch = Stretch.Uniform,
                Opacity = 0,
            };
            m.MediaOpened += (_, _) => m.Opacity = 1;
            m.MediaEnded += (_, _) => { m.Position = TimeSpan.Zero; m.Play(); };
            m.MediaFailed += (_, _) =>
            {
                header.Children.Remove(m);
                // SetAnim may already have replaced the field, so it is cleared only if it still
                // refers to this element.
                if (media == m) media = null;
            };
            m.Source = new Uri(path);
            header.Children.Add(m);
            media = m;
            m.Play();
        }
        catch { media = null; }
    }
}
