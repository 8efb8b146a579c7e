/*
 * Builds a WPF picker for land-use codes entirely in code. It stacks a search box with an overlaid
 * hint, an optional row of recent-code chips, a scrolling list of catalog symbols grouped by
 * section, and a panel showing the current choice. Both list rows and recent chips pick through
 * Set, which stores the code, redraws the chosen panel and the list, and then raises Picked. Fill
 * rebuilds the list from Core.Catalog.Symbols on every change to the search text. Swatch draws a
 * symbol's fill, pattern layers and border, and is public static, so callers outside the picker
 * can use it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obrinia.Core;

namespace Obrinia.Ui;

/// <summary>
/// בורר קוד ייעוד מטבלת המבא"ת: חיפוש לפי קוד או שם,
/// רשימה מלאה עם צבע ופטרן לפי סעיף, אחרונים, ושורת הבחירה הנוכחית.
/// </summary>
public sealed class CodePicker : StackPanel
{
    /// <summary>
    /// הקוד שנבחר, או ריק אם לא נבחר.
    /// </summary>
    public int? Code { get; private set; }

    /// <summary>
    /// Raised after each pick with the new code, once Code and the visible list and panel already
    /// show it.
    /// </summary>
    public event Action<int?>? Picked;

    private readonly TextBox search = new();
    private readonly ScrollViewer scroll;
    private readonly StackPanel list = new();
    private readonly ContentControl chosen = new();
    /// <summary>
    /// Read only in the constructor to build the chips, so a later pick does not change which chips
    /// are shown.
    /// </summary>
    private readonly IList<int> recent;

    /// <summary>
    /// A null recent list becomes an empty one, so the chips row is skipped; a starting code that
    /// the catalog cannot resolve shows the "not chosen" note.
    /// </summary>
    public CodePicker(int? code, IList<int> recent)
    {
        Code = code;
        this.recent = recent ?? new List<int>();

        // חיפוש.
        var gs = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        gs.Children.Add(search);
        // The hint shares the search box's grid cell and is drawn over it; with IsHitTestVisible
        // false, clicks pass through to the box underneath.
        var hint = Theme.Fg(new TextBlock
        {
            Text = "חיפוש לפי קוד או שם (למשל 10, מגורים, דרך)",
            FontSize = 12,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        }, "Dim");
        search.TextChanged += (s, e) =>
        {
            // The hint shows only while the raw text is empty, so spaces alone hide it even though
            // Fill trims them and treats the query as empty.
            hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Fill();
        };
        gs.Children.Add(hint);
        Children.Add(gs);

        // אחרונים.
        if (this.recent.Count > 0)
        {
            var wp = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            wp.Children.Add(Theme.Fg(new TextBlock
            {
                Text = "אחרונים:",
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 6, 0)
            }, "Dim"));
            // Only the first six codes are considered, and any code the catalog does not resolve
            // is dropped, so fewer than six chips may appear.
            foreach (var c in this.recent.Take(6))
            {
                var y = Core.Catalog.Symbol(c);
                if (y is not null)
                {
                    wp.Children.Add(Small(y));
                }
            }

            Children.Add(wp);
        }

        // רשימה.
        scroll = new ScrollViewer
        {
            Content = list,
            Height = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var box = new Border
        {
            Child = scroll,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        // Resource references look the brushes up by key at run time, so they follow a change of
        // theme resources without rebuilding the control.
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        box.SetResourceReference(Border.BackgroundProperty, "Field");
        Children.Add(box);

        // הבחירה הנוכחית.
        chosen.Margin = new Thickness(0, 10, 0, 0);
        Children.Add(chosen);

        // These run after every child exists, since Fill reads the search box and ShowChosen
        // writes the chosen panel.
        Fill();
        ShowChosen();
    }

    /// <summary>
    /// ShowChosen and Fill run before Picked, so a handler sees the new code both in Code and on
    /// screen. Fill also rebuilds the rows, which moves the highlight to the new row.
    /// </summary>
    private void Set(int code)
    {
        Code = code;
        ShowChosen();
        Fill();
        Picked?.Invoke(code);
    }

    private void ShowChosen()
    {
        // A null Code and a code the catalog cannot resolve both fall through to the note.
        var y = Code is int c ? Core.Catalog.Symbol(c) : null;
        if (y is null)
        {
            chosen.Content = Theme.Note("לא נבחר ייעוד. כל תא חייב קוד ייעוד אחד מטבלת המבא\"ת.");
            return;
        }
        // Two columns: a 56×36 swatch at its own width, and the code, name and section text
        // filling the rest.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var sw = Swatch(y, 56, 36);
        g.Children.Add(sw);
        var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Theme.Ltr(y.Code.ToString(), 15));
        row.Children.Add(new TextBlock { Text = "  " + y.Name, FontSize = 14, FontWeight = FontWeights.SemiBold });
        right.Children.Add(row);
        right.Children.Add(Theme.Fg(Theme.Text(
            y.Section + (y.Temp ? " · צבע זמני: הצבע הרשמי עוד לא פורסם, השרת צובע לפי הקוד" : ""), 11.5), "Dim"));
        Grid.SetColumn(right, 1);
        g.Children.Add(right);
        chosen.Content = g;
    }

    private void Fill()
    {
        list.Children.Clear();
        // Codes match by prefix, while names and sections match anywhere, ignoring case. For
        // example, the query "10" keeps codes 10 and 105 but drops 210 unless its name or section
        // contains "10".
        var q = search.Text.Trim();
        var items = Core.Catalog.Symbols.Where(s =>
            q.Length == 0
            || s.Code.ToString().StartsWith(q)
            || s.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
            || s.Section.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        // With no matches, the list holds a single note and no section headers.
        if (items.Count == 0)
        {
            var none = Theme.Note("אין ייעוד כזה בטבלת 2026.");
            none.Margin = new Thickness(10, 8, 10, 8);
            list.Children.Add(none);
            return;
        }

        // GroupBy keeps sections in the order their first matching symbol appears, and symbols
        // stay in catalog order within each section; a section appears only if something in it
        // matched.
        foreach (var grp in items.GroupBy(s => s.Section))
        {
            // כותרת סעיף.
            var head = Theme.Fg(new TextBlock
            {
                Text = grp.Key,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 8, 10, 4)
            }, "Dim");
            list.Children.Add(head);
            foreach (var s in grp)
            {
                list.Children.Add(Row(s));
            }
        }
    }

    private UIElement Row(LandUseSymbol s)
    {
        // Column widths: 38 for the swatch, 46 for the right-aligned code, the remaining space for
        // the ellipsis-trimmed name, and Auto for the temporary-colour chip.
        var g = new Grid { Height = 26 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var sw = Swatch(s, 28, 16);
        sw.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(sw);
        var num = Theme.Ltr(s.Code.ToString(), 12);
        num.VerticalAlignment = VerticalAlignment.Center;
        num.FontFamily = Theme.Mono;
        num.HorizontalAlignment = HorizontalAlignment.Right;
        num.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(num, 1);
        g.Children.Add(num);
        var name = new TextBlock
        {
            Text = s.Name,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 2);
        g.Children.Add(name);
        if (s.Temp)
        {
            var tag = Theme.Chip("צבע זמני");
            Grid.SetColumn(tag, 3);
            g.Children.Add(tag);
        }

        var b = new Button
        {
            Content = g,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Height = 28,
            Padding = new Thickness(10, 0, 8, 0),
            MinWidth = 0,
            ToolTip = s.Code + " " + s.Name
        };
        b.BorderBrush = Brushes.Transparent;
        // Fill rebuilds the rows after each Set, so this comparison is what makes the highlight
        // follow the selection.
        if (Code == s.Code)
        {
            b.SetResourceReference(Button.BackgroundProperty, "Surface");
            b.FontWeight = FontWeights.SemiBold;
        }

        b.Click += (o, e) => Set(s.Code);
        return b;
    }

    /// <summary>
    /// A compact chip for the recent row, showing an 18×12 swatch and the code forced
    /// left-to-right, with the name only in the tooltip.
    /// </summary>
    private UIElement Small(LandUseSymbol s)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(Swatch(s, 18, 12));
        sp.Children.Add(new TextBlock
        {
            Text = " " + s.Code,
            FontSize = 11.5,
            FlowDirection = FlowDirection.LeftToRight
        });
        var b = new Button
        {
            Content = sp,
            MinWidth = 0,
            Height = 24,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = s.Name
        };
        b.Click += (o, e) => Set(s.Code);
        return b;
    }

    /// <summary>
    /// צבע מערך RGB שלם (0xRRGGBB).
    /// </summary>
    private static Color FromRgb(int rgb) =>
        Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// פטרן הייעוד בצבעו: צבע שדה, רשת ישרה בכל הזוויות ומסגרת.
    /// </summary>
    public static FrameworkElement Swatch(LandUseSymbol s, double w, double h)
    {
        // LeftToRight keeps the drawn geometry from being mirrored inside a right-to-left parent.
        // ClipToBounds trims the hatch lines, which run far past the edges.
        var g = new Grid { Width = w, Height = h, FlowDirection = FlowDirection.LeftToRight, ClipToBounds = true };
        g.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Fill = new SolidColorBrush(FromRgb(s.Fill.Color))
        });
        // The base colour comes from s.Fill, and the first layer is skipped. Each further layer
        // becomes either an inset solid outline or a set of hatch lines.
        foreach (var layer in s.Layers.Skip(1))
        {
            if (layer.Solid)
            {
                // Thickness is h/6 rounded, with a minimum of 2: h=36 gives 6, h=16 gives 3, and
                // h=12 gives 2.
                g.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Stroke = new SolidColorBrush(FromRgb(layer.Color)),
                    StrokeThickness = Math.Max(2, Math.Round(h / 6)),
                    Margin = new Thickness(1)
                });
                continue;
            }
            // שכבה לא רציפה: קווים מקבילים לכל זווית של השכבה.
            var geo = new GeometryGroup();
            // Spacing is h/3 with a minimum of 4, so h=16 gives about 5.33 and h=12 gives 4.
            double sp = Math.Max(4, h / 3);
            foreach (double a in layer.Angles)
            {
                // Angles are in degrees, and dy is negated because screen y grows downward, so
                // positive angles turn counterclockwise. (dx,dy) runs along each line and (px,py)
                // is perpendicular to it.
                double r = a * Math.PI / 180, dx = Math.Cos(r), dy = -Math.Sin(r);
                double px = -dy, py = dx;
                double len = w + h;
                // Lines are offset from the centre by d along the perpendicular and extend len
                // each way. Because len=w+h exceeds the half-diagonal, every line crosses the
                // whole swatch. For w=28 and h=16, len is 44 and d runs from -44 to about 41.3,
                // giving 17 lines per angle.
                for (double d = -len; d <= len; d += sp)
                {
                    double cx = w / 2 + px * d, cy = h / 2 + py * d;
                    geo.Children.Add(new LineGeometry(
                        new Point(cx - dx * len, cy - dy * len),
                        new Point(cx + dx * len, cy + dy * len)));
                }
            }
            g.Children.Add(new System.Windows.Shapes.Path
            {
                Data = geo,
                Stroke = new SolidColorBrush(FromRgb(layer.Color)),
                StrokeThickness = 1
            });
        }
        // A one-unit border in a fixed colour, added last so it draws over the fill and the
        // pattern.
        g.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x00, 0x3F, 0xFF)),
            StrokeThickness = 1
        });
        // Temporary-colour symbols get a centred white "?" with a shadow. Its size is 0.6·h with a
        // minimum of 9: h=36 gives 21.6, and h=12 gives 9.
        if (s.Temp)
        {
            g.Children.Add(new TextBlock
            {
                Text = "?",
                FontSize = Math.Max(9, h * 0.6),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 2, ShadowDepth = 0, Opacity = 0.9
                }
            });
        }

        return g;
    }
}
