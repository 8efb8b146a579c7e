/*
 * Builds the program's WPF look by reading an embedded XAML resource dictionary and filling its
 * $name$ colour placeholders from one of four palettes, chosen by dark mode and by whether a host
 * plugin assembly is loaded. In the plugin case it also appends a narrow scrollbar style and
 * switches to other font lists. Apply merges that dictionary into an element and sets
 * right-to-left flow, font and brush references. The factory helpers then build controls whose
 * styles and brushes are looked up by key through SetResourceReference, so they take their look
 * from whichever dictionary is in scope where they are placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace Obrinia.Ui;

/// <summary>ערכת נושא משותפת: מילון משאבים בהיר/כהה מתוך הקובץ המוטמע,
/// פונטים ופלטה חלופיים כשהתוסף המארח טעון, RTL בכל דבר, ועוזרים לבניית פקדים.</summary>
public static class Theme
{
    // סרגל־גלילה צר בצבעי הערכה; נכנס ב-Load רק כשהתוסף המארח טעון.
    static bool? rtpt;
    /// <summary>
    /// The assembly scan repeats on every read while the cached value is null, so a plugin loaded
    /// later is still noticed; once found, true is cached. Assigning false through the setter stops
    /// all further scanning.
    /// </summary>
    public static bool Rtpt
    {
        get
        {
            if (rtpt is null && AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                a.GetName().Name is "Rtpt.Free.Plugin" or "Rtpt.Plugin"))
                rtpt = true;
            return rtpt ?? false;
        }
        set => rtpt = value;
    }
    /// <summary>
    /// Both fonts return a new FontFamily on each call, and the comma list lets WPF fall back to
    /// the next family when the first is not installed.
    /// </summary>
    public static FontFamily Ui => new(Rtpt ? "Rubik, Segoe UI" : "Segoe UI");
    public static FontFamily Mono => new(Rtpt ? "JetBrains Mono, Cascadia Code, Consolas" : "Consolas");

    /// <summary>
    /// The vertical Track is reversed so larger values sit lower. The horizontal trigger resets
    /// Width to NaN (auto) and moves the 8-unit thickness to Height. The x:Name prefix relies on
    /// the x namespace being declared by the dictionary root that this text is pasted into.
    /// </summary>
    const string RtptScrollBar = """
<Style TargetType="ScrollBar"><Setter Property="Width" Value="8"/><Setter Property="MinWidth" Value="8"/>
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ScrollBar"><Track x:Name="PART_Track" IsDirectionReversed="True"><Track.Thumb>
      <Thumb><Thumb.Template><ControlTemplate TargetType="Thumb"><Border Background="$thumb$" CornerRadius="4" Margin="0,4"/></ControlTemplate></Thumb.Template></Thumb>
    </Track.Thumb></Track></ControlTemplate></Setter.Value></Setter>
    <Style.Triggers><Trigger Property="Orientation" Value="Horizontal"><Setter Property="Width" Value="NaN"/><Setter Property="MinWidth" Value="0"/>
      <Setter Property="Height" Value="8"/><Setter Property="MinHeight" Value="8"/>
      <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ScrollBar"><Track x:Name="PART_Track"><Track.Thumb>
        <Thumb><Thumb.Template><ControlTemplate TargetType="Thumb"><Border Background="$thumb$" CornerRadius="4" Margin="4,0"/></ControlTemplate></Thumb.Template></Thumb>
      </Track.Thumb></Track></ControlTemplate></Setter.Value></Setter></Trigger></Style.Triggers></Style>
""";

    public static ResourceDictionary Load(bool dark)
    {
        string xaml;
        // If the resource is missing, the stream is null and the StreamReader constructor throws.
        using (var s = typeof(Theme).Assembly.GetManifestResourceStream("Obrinia.Ui.Theme.xaml")!)
        using (var r = new StreamReader(s)) xaml = r.ReadToEnd();
        // Each pair replaces its "$key$" token wherever it occurs; for example, "$accent$" becomes
        // "#2EFFB8" in dark plugin mode. Because tokens are closed by "$", "$accent$" never
        // matches inside "$accentHover$", so the order of pairs does not matter. Eight-digit
        // values are ARGB, so "#B30A0E13" is bg with alpha 0xB3. A token missing from the palette
        // stays as literal text.
        foreach (var (k, v) in Rtpt ? dark
            ? new[] { ("bg", "#0A0E13"), ("surface", "#19202A"), ("field", "#B30A0E13"), ("border", "#2B3543"),
                      ("text", "#F1F4F8"), ("dim", "#AAB5C1"), ("accentHover", "#48FFC1"), ("accent", "#2EFFB8"),
                      ("error", "#FF5A75"), ("ok", "#2EFFB8"), ("warn", "#E0B04A"), ("canvas", "#1E232A"),
                      ("titlebar", "#0B0F18"), ("accentText", "#060910") }
            : new[] { ("bg", "#E7ECF0"), ("surface", "#FFFFFF"), ("field", "#B3E7ECF0"), ("border", "#D3DAE1"),
                      ("text", "#12161A"), ("dim", "#4B545D"), ("accentHover", "#073F2C"), ("accent", "#0B5E42"),
                      ("error", "#C42C42"), ("ok", "#0B5E42"), ("warn", "#B7791F"), ("canvas", "#1E232A"),
                      ("titlebar", "#0B0F18"), ("accentText", "#F4F3EF") }
            : dark ? new[] { ("bg", "#2E343E"), ("surface", "#3B4453"), ("field", "#262B33"), ("border", "#4A5363"),
                      ("text", "#E8EBEF"), ("dim", "#A7B0BD"), ("accentHover", "#57ADEB"), ("accent", "#3C9BE0"),
                      ("error", "#E5806E"), ("ok", "#6CC36C"), ("warn", "#E0B04A"), ("canvas", "#1E232A"),
                      ("titlebar", "#262B33"), ("accentText", "White") }
            : new[] { ("bg", "#F3F4F6"), ("surface", "#FFFFFF"), ("field", "#FFFFFF"), ("border", "#C9CED6"),
                      ("text", "#1F2329"), ("dim", "#5B6470"), ("accentHover", "#2A80C8"), ("accent", "#1F6FB2"),
                      ("error", "#B3412E"), ("ok", "#2E8B3E"), ("warn", "#B7791F"), ("canvas", "#1E232A"),
                      ("titlebar", "#E4E7EB"), ("accentText", "White") })
            xaml = xaml.Replace("$" + k + "$", v);
        // The style is inserted before every closing dictionary tag. The thumb brush is the
        // palette's text colour at alpha 0x26.
        if (Rtpt) xaml = xaml.Replace("</ResourceDictionary>",
            RtptScrollBar.Replace("$thumb$", dark ? "#26F1F4F8" : "#2612161A") + "</ResourceDictionary>");
        // Each call parses a fresh dictionary instance, and malformed text makes the parse throw.
        return (ResourceDictionary)XamlReader.Parse(xaml);
    }

    /// <summary>RTL/דיו/הפלאטה הנכונים גם לאלמנטים ישירים של החלון.</summary>
    public static void Apply(FrameworkElement e, bool dark)
    {
        // Clearing first means a repeated Apply, such as a light/dark switch, replaces the palette
        // instead of stacking it, but any other merged dictionaries on the element are dropped
        // too.
        e.Resources.MergedDictionaries.Clear();
        e.Resources.MergedDictionaries.Add(Load(dark));
        e.FlowDirection = FlowDirection.RightToLeft;
        e.UseLayoutRounding = true;
        // These attached text properties inherit down to every descendant that does not set its
        // own.
        TextElement.SetFontFamily(e, Ui);
        TextElement.SetFontSize(e, 13);
        // Dynamic references re-resolve when the merged dictionary is swapped, so the colours
        // follow the new palette without rebuilding controls.
        e.SetResourceReference(TextElement.ForegroundProperty, "Text");
        // Control and Panel have separate Background properties, and any other FrameworkElement
        // gets no background.
        if (e is Control c) c.SetResourceReference(Control.BackgroundProperty, "Bg");
        else if (e is Panel p) p.SetResourceReference(Panel.BackgroundProperty, "Bg");
    }

    public static T Styled<T>(T e, string key) where T : FrameworkElement
    {
        // If the key is not found in scope, the element keeps its default style; the same instance
        // is returned so calls can be nested.
        e.SetResourceReference(FrameworkElement.StyleProperty, key);
        return e;
    }

    public static T Fg<T>(T e, string brush) where T : FrameworkElement
    {
        // Only TextBlock and Control receive the brush; other element types are returned
        // unchanged.
        if (e is TextBlock tb) tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        else if (e is Control c) c.SetResourceReference(Control.ForegroundProperty, brush);
        return e;
    }

    /// <summary>מכולה: אריח משטח עם כותרת אופציונלית ושורות תוכן.</summary>
    public static Border Section(string? label, params UIElement?[] content)
    {
        // A null label and null content entries are skipped, so callers can pass conditional rows
        // inline.
        var sp = new StackPanel();
        if (label is not null) sp.Children.Add(Styled(new TextBlock { Text = label }, "Label"));
        foreach (var c in content) if (c is not null) sp.Children.Add(c);
        var card = new Border { Child = sp };
        return Styled(card, "Section");
    }

    /// <summary>
    /// Notes go through Rich at 11.5, so any [key] markers become key tags.
    /// </summary>
    public static TextBlock Note(string text) => Styled(Rich(text, 11.5), "Note");

    /// <summary>טקסט גוף עם גלישת שורות.</summary>
    public static TextBlock Text(string text, double size = 13, bool bold = false) =>
        new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Keeps Latin text and numbers in reading order inside the right-to-left layout.
    /// </summary>
    public static TextBlock Ltr(string text, double size = 13) => new() { Text = text, FontSize = size,
        FlowDirection = FlowDirection.LeftToRight };

    /// <summary>
    /// Matches 1–12 characters that contain no brackets, so "[Ctrl]" matches, "[]" and longer spans
    /// stay literal, and in "[[a]]" only the inner "[a]" matches.
    /// </summary>
    static readonly Regex KeyMark = new(@"\[([^\[\]]{1,12})\]");

    /// <summary>טקסט עם סימוני [מקשים] כתגים מונוספייסיים.</summary>
    public static TextBlock Rich(string text, double size = 12.5)
    {
        // With the default size of 12.5, the line height is Math.Round(20.0), which is 20.
        var tb = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap,
            LineHeight = Math.Round(size * 1.6) };
        int i = 0;
        // "Press [Ctrl]+[S]" yields the run "Press ", a Ctrl tag, the run "+", then an S tag, with
        // tags one point smaller than the text. Null text gives no matches and no trailing run.
        foreach (Match m in KeyMark.Matches(text ?? ""))
        {
            if (m.Index > i) tb.Inlines.Add(new Run(text[i..m.Index]));
            tb.Inlines.Add(new InlineUIContainer(Key(m.Groups[1].Value, size - 1))
                { BaselineAlignment = BaselineAlignment.Center });
            i = m.Index + m.Length;
        }
        if (i < (text ?? "").Length) tb.Inlines.Add(new Run(text[i..]));
        return tb;
    }

    public static Border Key(string k, double size = 11.5)
    {
        // The inner TextBlock is forced left-to-right so key names read correctly inside RTL text.
        var r = new Border { Child = Fg(new TextBlock { Text = k, FontFamily = Mono, FontSize = size,
            FlowDirection = FlowDirection.LeftToRight }, "Text") };
        return Styled(r, "Key");
    }

    public static Border Chip(string text) =>
        Styled(new Border { Child = Fg(new TextBlock { Text = text, FontSize = 11 }, "Dim") }, "Chip");

    public enum Tone { Plain, Ok, Warn, Error }

    /// <summary>שורת מדדים מודגשים (דף סיכום לסוף עיבוד).</summary>
    public static FrameworkElement Stats(params (string Value, string Label, Tone Tone)[] items)
    {
        // Math.Max keeps at least one column when items is empty, giving an empty one-row grid.
        var g = new UniformGrid { Rows = 1, Columns = Math.Max(1, items.Length), Margin = new Thickness(0, 0, -8, 0) };
        foreach (var (value, label, tone) in items)
        {
            var sp = new StackPanel();
            // Plain, and any value outside the named tones, falls back to the "Text" brush.
            sp.Children.Add(Fg(new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left },
                tone switch { Tone.Error => "Error", Tone.Warn => "Warn", Tone.Ok => "Ok", _ => "Text" }));
            sp.Children.Add(Fg(new TextBlock { Text = label, FontSize = 11.5, TextWrapping = TextWrapping.Wrap }, "Dim"));
            g.Children.Add(Styled(new Border { Child = sp }, "Stat"));
        }
        return g;
    }

    /// <summary>שורת אזהרה בולטת (מתחת לפאנל, לאחר עיבוד).</summary>
    public static UIElement Warn(string text, bool error = false)
    {
        // The marker sits in an auto-width column and the wrapping message fills the rest. Both
        // use the same brush, "Error" or "Warn".
        var g = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var mark = new TextBlock { Text = "▲", FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
        var msg = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 0, 0, 0), LineHeight = 18 };
        Grid.SetColumn(msg, 1);
        foreach (var t in new[] { mark, msg }) t.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Warn");
        g.Children.Add(mark); g.Children.Add(msg);
        return g;
    }

    /// <summary>שורת הגדרה: תווית מימין + פקד.</summary>
    public static UIElement Row(string label, UIElement control, double labelWidth = 120)
    {
        // Labels get a fixed width so the controls line up across rows. SetColumn modifies the
        // caller's control, and adding a control that already has a parent throws.
        var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var t = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        g.Children.Add(t);
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    /// <summary>בורר כפתורי־רדיו סגמנטלי.</summary>
    public static WrapPanel Seg(string[] options, int selected, Action<int> changed)
    {
        var wp = new WrapPanel();
        // GroupName ייחודי לכל מופע: לא נפיל את שאר ה-RadioButtons ברכיבת
        // המשפחה.
        var grp = "seg" + Guid.NewGuid().ToString("N");
        for (int i = 0; i < options.Length; i++)
        {
            // j captures the current index, since i is a single variable shared by all iterations.
            int j = i;
            var rb = Styled(new RadioButton { Content = options[i], IsChecked = i == selected,
                GroupName = grp, Margin = new Thickness(0, 0, 0, 4) }, "Seg");
            // The handler is attached after IsChecked is set, so building the selector never fires
            // the callback; Checked fires only when an option becomes checked. A selected value
            // outside the range leaves no option checked.
            rb.Checked += (_, _) => changed?.Invoke(j);
            wp.Children.Add(rb);
        }
        return wp;
    }

    /// <summary>שורת קובץ: כפתור עיון ותיבת נתיב לועזית מיושרת לימין.</summary>
    public static Grid FileRow(TextBox box, Func<string?> browse, string button = "עיון…")
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var b = new Button { Content = button, MinWidth = 0, Margin = new Thickness(0, 0, 6, 0) };
        // browse returns null to mean cancelled, leaving the box unchanged. After a pick, and on
        // each Loaded, the box scrolls to the end so the file name at the end of a long path stays
        // visible.
        b.Click += (_, _) => { if (browse() is { } p) { box.Text = p; box.ScrollToEnd(); } };
        box.Loaded += (_, _) => box.ScrollToEnd();
        box.FlowDirection = FlowDirection.LeftToRight;
        box.TextAlignment = TextAlignment.Right;
        box.Height = 32;
        Grid.SetColumn(box, 1);
        g.Children.Add(b); g.Children.Add(box);
        return g;
    }

    public static BitmapSource? Png(string? dir, string? id)
    {
        // A null dir or id, or a missing file, gives null rather than an exception. dir is
        // expected to be absolute, since a relative path makes the Uri constructor throw.
        var path = dir is null || id is null ? null : Path.Combine(dir, id + ".png");
        if (path is null || !File.Exists(path)) return null;
        var b = new BitmapImage();
        b.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open. Freezing makes
        // the bitmap usable from other threads.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.UriSource = new(path);
        b.EndInit();
        b.Freeze();
        return b;
    }

    /// <summary>
    /// With dec = 2 the format is "0.##", so 3.14159 gives "3.14", 2.0 gives "2" and 0.5 gives
    /// "0.5", always with a "." separator.
    /// </summary>
    public static string Num(double v, int dec = 2) => v.ToString("0." + new string('#', dec), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>רשימה מקוצרת: עד max פריטים, והשאר כ"ועוד N".</summary>
    public static string Few(IEnumerable<string> items, int max = 6)
    {
        // The items are enumerated once into a list. With 8 items and max 6, the first six are
        // joined with ", " and followed by " ועוד 2".
        var all = items.ToList();
        return all.Count <= max ? string.Join(", ", all)
            : string.Join(", ", all.GetRange(0, max)) + " ועוד " + (all.Count - max);
    }
}

public enum Approval { Stop, Yes, Skip, All }
