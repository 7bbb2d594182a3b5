/*
 * Builds the app's small WPF visuals in code: styled text, icons, dividers, gap-spaced stacks,
 * buttons, chips, dots, placeholder inputs, checkboxes, dropdowns and links. Every button goes
 * through Btn, which takes its control template from a static cache keyed by corner radius, so
 * pills, icon buttons and dropdown rows reuse the same templates. Colors, fonts and glyphs come
 * from Theme and Glyph. Each factory returns a new element and wires its events to the Action or
 * Func it is given. The only state the class keeps is that template cache; Dropdown and Input hold
 * their behaviour in closures bound to the elements they create.
 */
namespace Evnenex.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

/// <summary>Small reusable bits: icons, dots, chips, pills, inputs, checkboxes, dropdowns.</summary>
internal static class Ui
{
    /// <summary>
    /// Filled lazily by ButtonTemplate and never cleared, so each distinct radius value yields one
    /// template object shared by every button that uses that radius.
    /// </summary>
    private static readonly Dictionary<double, ControlTemplate> templates = new();

    public static TextBlock Text(string s, double size = 13, FontWeight? weight = null,
        Brush? fg = null, bool italic = false, bool wrap = false, bool selectable = false)
    {
        var tb = new TextBlock
        {
            Text = s,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = fg ?? Theme.Text,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        if (selectable)
        {
            // A text block selects nothing, so a selectable one offers its whole text to copy.
            var copy = new MenuItem { Header = "Copy" };
            // The handler reads tb.Text when the menu item is clicked, so text assigned after
            // creation is what gets copied.
            copy.Click += (_, _) => Shell.CopyText(tb.Text);
            tb.ContextMenu = new ContextMenu { Items = { copy } };
        }
        return tb;
    }

    public static TextBlock Icon(string glyph, double size = 12, Brush? fg = null)
        => new()
        {
            Text = glyph,
            FontFamily = Theme.IconFont,
            FontSize = size,
            Foreground = fg ?? Theme.Secondary,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    /// <summary>
    /// A one-pixel rule; snapping to device pixels keeps it from being drawn blurred across two
    /// pixel rows.
    /// </summary>
    public static Rectangle Divider() => new()
    {
        Height = 1,
        Fill = Theme.Line,
        SnapsToDevicePixels = true,
    };

    /// <summary>Vertical stack with uniform gaps between its children.</summary>
    public static StackPanel Stack(double gap, params UIElement[] items)
    {
        var sp = new StackPanel();
        // Add checks how many children the panel already has, so the first item gets no gap and
        // each later item gets gap added to its top margin.
        foreach (var item in items) Add(sp, item, gap);
        return sp;
    }

    /// <summary>Adds a child to a panel, giving every child after the first a top margin of <c>gap</c>.</summary>
    public static void Add(Panel p, UIElement e, double gap)
    {
        // The gap is added to the element's existing top margin rather than replacing it, so a
        // child with Margin.Top 4 and gap 8 ends up at 12. Elements that are not FrameworkElements
        // have no Margin and are added without a gap.
        if (p.Children.Count > 0 && e is FrameworkElement fe)
        {
            fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
        }

        p.Children.Add(e);
    }

    /// <summary>Centered empty-state placeholder with an icon above a line of text.</summary>
    public static FrameworkElement Empty(string glyph, string text)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(20, 40, 20, 40),
        };
        // The icon uses a faded secondary color so it reads as quieter than the message below it.
        panel.Children.Add(Icon(glyph, 22, Theme.Fade(Theme.Secondary, 0.7)));
        var message = Text(text, 13, fg: Theme.Secondary, wrap: true);
        message.TextAlignment = TextAlignment.Center;
        message.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(message);
        return panel;
    }

    // ---- buttons ----

    private static ControlTemplate ButtonTemplate(double radius)
    {
        // Returning the cached object means buttons with equal radius share one template. The
        // template bindings below let each button still supply its own background, border and
        // padding.
        if (templates.TryGetValue(radius, out var cached))
            return cached;

        var template = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // Template bindings forward the Button's own Background, BorderBrush, BorderThickness and
        // Padding to the inner border, which is how Btn's arguments reach the drawn shape.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty,
            new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(ContentPresenter.VerticalAlignmentProperty,
            new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        border.AppendChild(content);

        template.VisualTree = border;

        // Hover dims by opacity rather than swapping brushes.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        template.Triggers.Add(hover);

        // Later triggers in the collection take precedence, so when both apply the disabled
        // opacity 0.45 wins over the hover opacity 0.85.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabled);

        templates[radius] = template;
        return template;
    }

    public static Button Btn(UIElement content, Action click, Brush? bg = null, Brush? border = null,
        Thickness? pad = null, double radius = 999, string? tip = null)
    {
        // The default radius 999 is far more than half the height of a normal button; WPF clamps
        // oversized corner radii, which gives fully round ends.
        var b = new Button
        {
            Content = content,
            Template = ButtonTemplate(radius),
            Background = bg ?? Brushes.Transparent,
            BorderBrush = border ?? Brushes.Transparent,
            BorderThickness = new Thickness(border is not null ? 1 : 0),
            Padding = pad ?? new Thickness(10, 4, 10, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null,
            SnapsToDevicePixels = true,
        };

        if (tip is not null) b.ToolTip = tip;

        // The sender and event args are dropped; callers only get a parameterless callback.
        b.Click += (_, _) => click();

        return b;
    }

    /// <summary>Compact glyph button with a tooltip.</summary>
    public static Button IconButton(string glyph, string tip, Action click, Brush? fg = null)
    {
        // Radius 5 gives icon buttons small rounded corners instead of the pill shape that Btn
        // uses by default.
        var b = Btn(Icon(glyph, 13, fg ?? Theme.Text), click,
            pad: new Thickness(7, 5, 7, 5), radius: 5, tip: tip);
        b.Margin = new Thickness(1, 0, 1, 0);
        return b;
    }

    /// <summary>Rounded pill button; the primary variant is filled teal.</summary>
    public static Button Pill(string text, Action click, bool primary = false,
        double size = 12, Brush? fg = null, string? tip = null)
    {
        var content = Text(text, size,
            primary ? FontWeights.SemiBold : FontWeights.Normal,
            fg ?? (primary ? Theme.OnTeal : Theme.Text));

        // Non-primary pills pass a border brush and so get a one-pixel outline from Btn. Primary
        // pills pass null, which gives them zero border thickness and only the teal fill.
        return Btn(content, click,
            bg: primary ? Theme.Teal : Brushes.Transparent,
            border: primary ? null : Theme.InputBorder,
            pad: new Thickness(12, 4, 12, 4),
            radius: 999,
            tip: tip);
    }

    /// <summary>
    /// Replaces the text of a pill created by <see cref="Pill"/>.
    /// Leaves the content untouched if it is not a text block.
    /// </summary>
    public static void SetPillText(Button b, string text)
    {
        // Pill's content is the text block created by Text, so replacing its Text keeps the font
        // size, weight and color chosen at creation.
        if (b.Content is TextBlock tb) tb.Text = text;
    }

    /// <summary>Small rounded tag tinted with the given color.</summary>
    public static Border Chip(string text, Brush color, double size = 10)
    {
        var c = Theme.ColorOf(color);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(46, c.R, c.G, c.B)),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Text(text, size, FontWeights.Medium, color),
        };
    }

    /// <summary>Round indicator dot.</summary>
    public static Ellipse Dot(Brush fill, double size = 8) => new()
    {
        Width = size,
        Height = size,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Small dot that pulses unless reduced motion is set.</summary>
    public static Ellipse BusyDot(Brush fill)
    {
        var dot = Dot(fill, 7);

        // When Theme.Reduced is set, no animation is started and the dot stays at full opacity.
        if (!Theme.Reduced)
        {
            // Opacity goes from 1 to 0.3 in 0.8 s and back again, so one full pulse takes 1.6 s
            // and repeats without end.
            var pulse = new DoubleAnimation(1, 0.3, System.TimeSpan.FromSeconds(0.8))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            dot.BeginAnimation(UIElement.OpacityProperty, pulse);
        }

        return dot;
    }

    // ---- inputs ----

    /// <summary>Dark input with a placeholder that hides once text is entered.</summary>
    public static Grid Input(out TextBox box, string hint, bool multiline = false)
    {
        var tb = new TextBox
        {
            Background = Theme.Input,
            Foreground = Theme.Text,
            CaretBrush = Theme.Text,
            BorderBrush = Theme.InputBorder,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            FontSize = 13,
            SelectionBrush = Theme.Teal,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        if (multiline)
        {
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.MinHeight = 110;
            tb.VerticalContentAlignment = VerticalAlignment.Top;
            // A multiline box wraps its text and shows no scroll bar of its own.
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }

        var placeholder = Text(hint, 13, fg: Theme.Fade(Theme.Secondary, 0.8));
        // The placeholder sits above the text box in the grid, so it must ignore hit testing for
        // clicks to reach the box underneath.
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new Thickness(8, multiline ? 6 : 0, 8, 0);
        placeholder.VerticalAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center;
        placeholder.TextTrimming = TextTrimming.CharacterEllipsis;

        tb.TextChanged += (_, _) =>
            placeholder.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The box starts empty, so the placeholder starts visible. Text set later through the out
        // parameter raises TextChanged, which hides the placeholder.
        placeholder.Visibility = Visibility.Visible;

        var grid = new Grid();
        grid.Children.Add(tb);
        grid.Children.Add(placeholder);
        box = tb;
        return grid;
    }

    // ---- toggles ----

    /// <summary>Square checkbox that fills teal and shows a tick when checked.</summary>
    public static CheckBox Check(UIElement label, bool on, Action<bool> changed)
    {
        // A new template is built on every call; unlike button templates, these are not cached.
        var template = new ControlTemplate(typeof(CheckBox));

        var dock = new FrameworkElementFactory(typeof(DockPanel));

        // The names "box" and "tick" are what the trigger setters use to reach these parts.
        var box = new FrameworkElementFactory(typeof(Border)) { Name = "box" };
        box.SetValue(DockPanel.DockProperty, Dock.Left);
        box.SetValue(FrameworkElement.WidthProperty, 16d);
        box.SetValue(FrameworkElement.HeightProperty, 16d);
        box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 8, 0));
        box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        box.SetValue(Border.BorderBrushProperty, Theme.Secondary);
        box.SetValue(Border.BackgroundProperty, Brushes.Transparent);

        var tick = new FrameworkElementFactory(typeof(TextBlock)) { Name = "tick" };
        tick.SetValue(TextBlock.TextProperty, Glyph.Check);
        tick.SetValue(TextBlock.FontFamilyProperty, Theme.IconFont);
        tick.SetValue(TextBlock.FontSizeProperty, 10d);
        tick.SetValue(TextBlock.ForegroundProperty, Theme.OnTeal);
        tick.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        tick.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        tick.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        box.AppendChild(tick);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));

        dock.AppendChild(box);
        dock.AppendChild(content);

        template.VisualTree = dock;

        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Theme.Teal, "box"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Theme.Teal, "box"));
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "tick"));
        template.Triggers.Add(checkedTrigger);

        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        template.Triggers.Add(disabledTrigger);

        // IsChecked is set before the handlers are attached, so the initial value does not invoke
        // changed.
        var cb = new CheckBox
        {
            Template = template,
            Content = label,
            IsChecked = on,
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null,
        };

        // Only Checked and Unchecked are forwarded; an indeterminate state would call neither.
        cb.Checked += (_, _) => changed(true);
        cb.Unchecked += (_, _) => changed(false);

        return cb;
    }

    // ---- dropdown ----

    /// <summary>
    /// Button-plus-popup dropdown.
    /// <paramref name="items"/> are (value, label, isHeader) tuples; headers are
    /// non-selectable group labels.
    /// </summary>
    public static FrameworkElement Dropdown(
        IReadOnlyList<(string value, string label, bool header)> items,
        Func<string> get,
        Action<string> set)
    {
        var label = Text("", 12.5);
        label.TextTrimming = TextTrimming.CharacterEllipsis;

        void Sync()
        {
            // The label first shows the raw value, then takes the label of any non-header item
            // with that value. If get returns "b" and no item has value "b", the label shows "b".
            // When values repeat, the last match wins.
            var current = get();
            label.Text = current;

            foreach (var (value, text, header) in items)
            {
                if (!header && value == current) label.Text = text;
            }
        }

        Sync();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(label);

        var caret = Icon(Glyph.ChevronDown, 9, Theme.Secondary);
        caret.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(caret, 1);
        grid.Children.Add(caret);

        // Declared before it is assigned because the popup handlers and Open refer to it; none of
        // them can run until Btn has assigned it below.
        Button? btn = null;

        // With StaysOpen false, a click outside the popup closes it.
        var popup = new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Bottom,
        };

        var list = new StackPanel();

        var scroll = new ScrollViewer
        {
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = list,
        };

        var frame = new Border
        {
            Background = Theme.Input,
            BorderBrush = Theme.InputBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3),
            Margin = new Thickness(0, 2, 8, 8),
            Child = scroll,
        };

        popup.Child = frame;
        // While the popup is open the button takes no clicks, so the click that closes the popup
        // does not open it again.
        popup.Opened += (_, _) => btn!.IsHitTestVisible = false;
        popup.Closed += (_, _) => btn!.IsHitTestVisible = true;

        void Open()
        {
            // A second press of the button while the popup is open closes it.
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
                return;
            }

            // The rows are rebuilt on every open, so the highlight and the entries reflect get()
            // and the items list as they are at that moment.
            list.Children.Clear();

            foreach (var item in items)
            {
                if (item.header)
                {
                    var header = Text(item.label, 11, FontWeights.SemiBold, Theme.Secondary);
                    header.Margin = new Thickness(8, 6, 8, 2);
                    list.Children.Add(header);
                    continue;
                }

                var content = Text(item.label, 12.5, wrap: true);

                // Each loop iteration has its own item variable, so each row's lambda sets the
                // value of its own row.
                var option = Btn(content,
                    () =>
                    {
                        set(item.value);
                        // Sync runs after set, so the label shows the new choice only if get
                        // already returns the value just set.
                        Sync();
                        popup.IsOpen = false;
                    },
                    bg: null,
                    pad: new Thickness(8, 4, 8, 4),
                    radius: 4);

                option.HorizontalContentAlignment = HorizontalAlignment.Stretch;

                if (item.value == get())
                    option.Background = Theme.Fade(Theme.Teal, 0.18);

                list.Children.Add(option);
            }

            // The popup is at least 160 wide and otherwise matches the button, plus 8: a 120-wide
            // button gives 168, and a 300-wide button gives 308.
            frame.Width = System.Math.Max(160, btn!.ActualWidth) + 8;
            popup.IsOpen = true;
        }

        btn = Btn(grid, Open,
            bg: Theme.Input,
            border: Theme.InputBorder,
            pad: new Thickness(8, 5, 8, 5),
            radius: 6);

        btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        popup.PlacementTarget = btn;

        // The popup is returned inside the same grid as the button so it is part of the caller's
        // tree, while placement still follows PlacementTarget.
        var root = new Grid();
        root.Children.Add(btn);
        root.Children.Add(popup);
        return root;
    }

    /// <summary>Teal hyperlink in a trimmed text block.</summary>
    public static TextBlock Link(string text, Action open)
    {
        var link = new Hyperlink(new Run(text))
        {
            Foreground = Theme.Teal,
        };

        link.Click += (_, _) => open();

        var tb = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = text,
        };

        tb.Inlines.Add(link);
        return tb;
    }

    /// <summary>
    /// Re-raises mouse wheel events of this scroll viewer on its visual parent.
    /// </summary>
    public static void PassWheel(ScrollViewer sv)
    {
        // The preview event tunnels before the scroll viewer acts on MouseWheel, so the wheel can
        // be taken away from it first.
        sv.PreviewMouseWheel += (s, e) =>
        {
            if (e.Handled) return;
            // Without a UIElement parent there is nowhere to send the event, so it is left alone
            // and this viewer scrolls as usual.
            if (VisualTreeHelper.GetParent((DependencyObject)s) is not UIElement parent) return;

            // Marking the original event handled stops this viewer from scrolling. The new
            // MouseWheel event raised on the parent bubbles up from there, so an enclosing scroll
            // viewer scrolls instead.
            e.Handled = true;
            var evt = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = s,
            };
            parent.RaiseEvent(evt);
        };
    }
}
