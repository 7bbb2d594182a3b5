using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Evnenex.Core;

namespace Evnenex.App;

/// <summary>One display panel: its title and revisions, then its blocks. Rebuilt whole on the
/// model's Changed while it is on screen.</summary>
internal static class DisplayView
{
    public static FrameworkElement Build(DisplayModel m)
    {
        var root = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Theme.Bg,
        };
        void Rebuild() => root.Content = Page(m);
        // Attached only while loaded, so a panel replaced on a theme change stops listening.
        root.Loaded += (_, _) => { m.Changed -= Rebuild; m.Changed += Rebuild; Rebuild(); };
        root.Unloaded += (_, _) => m.Changed -= Rebuild;
        Rebuild();
        return root;
    }

    private static UIElement Page(DisplayModel m)
    {
        var col = new StackPanel { Margin = new Thickness(14, 10, 14, 14) };
        col.Children.Add(Ui.Text(m.Display?.Title is { Length: > 0 } t ? t : m.Meta.Title, 16, FontWeights.SemiBold, wrap: true, selectable: true));
        if (m.Updated.Length > 0) Ui.Add(col, Ui.Text(m.Updated, 11, fg: Theme.Secondary), 2);
        if (m.Meta.Rev > 1)
        {
            var revs = new StackPanel { Orientation = Orientation.Horizontal };
            var older = Ui.IconButton(Glyph.ChevronLeft, "Older", () => m.Go(m.Rev - 1));
            older.IsEnabled = m.Rev > 1;
            revs.Children.Add(older);
            var rev = Ui.Text($"Revision {m.Rev} of {m.Meta.Rev}", 11.5, fg: Theme.Secondary);
            rev.VerticalAlignment = VerticalAlignment.Center;
            revs.Children.Add(rev);
            var newer = Ui.IconButton(Glyph.ChevronRight, "Newer", () => m.Go(m.Rev + 1));
            newer.IsEnabled = !m.ViewingLatest;
            revs.Children.Add(newer);
            if (!m.ViewingLatest) revs.Children.Add(Ui.Chip("an older revision", Theme.Orange));
            Ui.Add(col, revs, 6);
        }
        if (m.Removed)
            Ui.Add(col, Ui.Text("This agent has left the session. Its page stays as it was.", 12, fg: Theme.Secondary, italic: true, wrap: true), 8);
        if (m.Failed) Ui.Add(col, MainColumn.IconText(Glyph.Warning, "Could not load this page.", Theme.Red), 10);
        else if (m.Display == null) Ui.Add(col, Ui.Text("Loading…", 12, fg: Theme.Secondary), 10);
        Ui.Add(col, Ui.Divider(), 10);
        foreach (var b in m.Display?.Blocks ?? [])
            Ui.Add(col, Block(b, m.Folder), 14);
        return col;
    }

    private static UIElement Block(Block b, Uri? folder)
    {
        var col = new StackPanel();
        if (b.Title.Length > 0) col.Children.Add(Ui.Text(b.Title, 13.5, FontWeights.SemiBold, wrap: true, selectable: true));
        UIElement? body = b.Kind switch
        {
            "text" => Ui.Stack(6, b.Paragraphs.Select(p => (UIElement)Ui.Text(p, 13, wrap: true, selectable: true)).ToArray()),
            "list" => Ui.Stack(4, b.Items.Select(Item).ToArray()),
            "table" => Table(b),
            "bars" => Bars(b),
            "line" => Line(b),
            "image" => Image(b.Image, folder),
            _ => null,
        };
        if (body != null) Ui.Add(col, body, 6);
        return col;
    }

    private static UIElement Item(string text)
    {
        var row = new DockPanel();
        var dot = Ui.Dot(Theme.Secondary, 4);
        dot.VerticalAlignment = VerticalAlignment.Top;
        dot.Margin = new Thickness(1, 7, 9, 0);
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(Ui.Text(text, 13, wrap: true, selectable: true));
        return row;
    }

    private static UIElement Table(Block b)
    {
        var grid = new Grid();
        int cols = Math.Max(b.Columns.Count, b.Rows.Select(r => r.Count).DefaultIfEmpty(0).Max());
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var lines = new List<(IReadOnlyList<string> Cells, bool Head)>();
        if (b.Columns.Count > 0) lines.Add((b.Columns, true));
        lines.AddRange(b.Rows.Select(r => (r, false)));
        for (int r = 0; r < lines.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < lines[r].Cells.Count; c++)
            {
                var cell = Ui.Text(lines[r].Cells[c], 12.5, lines[r].Head ? FontWeights.SemiBold : FontWeights.Normal,
                    lines[r].Head ? Theme.Secondary : Theme.Text, selectable: true);
                cell.Margin = new Thickness(0, 3, 16, 3);
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        // A wide table scrolls sideways; the wheel still scrolls the page.
        var sv = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = grid };
        Ui.PassWheel(sv);
        return sv;
    }

    private static UIElement Bars(Block b)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Lengths are scaled to the largest value, which fills the track.
        double max = b.Bars.Select(x => x.Value).DefaultIfEmpty(0).Max();
        for (int i = 0; i < b.Bars.Count; i++)
        {
            var bar = b.Bars[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Ui.Text(bar.Label, 12);
            label.Margin = new Thickness(0, 3, 10, 3);
            var share = max > 0 ? Math.Max(0, bar.Value) / max : 0;
            var track = new Grid { VerticalAlignment = VerticalAlignment.Center };
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - share, GridUnitType.Star) });
            track.Children.Add(new Border { Background = Theme.Teal, Height = 10, CornerRadius = new CornerRadius(2) });
            var value = Ui.Text(Json.Number(bar.Value) + (b.Unit.Length > 0 ? " " + b.Unit : ""), 12, fg: Theme.Secondary);
            value.Margin = new Thickness(8, 3, 0, 3);
            foreach (var (e, c) in new (UIElement, int)[] { (label, 0), (track, 1), (value, 2) })
            {
                Grid.SetRow(e, i);
                Grid.SetColumn(e, c);
                grid.Children.Add(e);
            }
        }
        return grid;
    }

    private static UIElement Line(Block b)
    {
        const double W = 360, H = 140, Pad = 16;
        // The x labels in the order the series first give them; every series is drawn over them.
        var xs = b.Series.SelectMany(s => s.Points.Select(p => p.X)).Distinct().ToList();
        var ys = b.Series.SelectMany(s => s.Points.Select(p => p.Y)).DefaultIfEmpty(0).ToList();
        double lo = ys.Min(), hi = ys.Max();
        if (hi == lo) { hi += 1; lo -= 1; }
        double X(string x) => Pad + (xs.Count > 1 ? xs.IndexOf(x) * (W - 2 * Pad) / (xs.Count - 1) : (W - 2 * Pad) / 2);
        double Y(double y) => Pad + (hi - y) * (H - 2 * Pad - 12) / (hi - lo);
        var colors = new[] { Theme.Teal, Theme.Purple, Theme.Orange, Theme.Green };

        var canvas = new Canvas { Width = W, Height = H };
        canvas.Children.Add(new Line { X1 = Pad, X2 = W - Pad, Y1 = Y(lo), Y2 = Y(lo), Stroke = Theme.Line, StrokeThickness = 1 });
        for (int i = 0; i < b.Series.Count; i++)
        {
            var line = new Polyline { Stroke = colors[i % colors.Length], StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            foreach (var p in b.Series[i].Points) line.Points.Add(new System.Windows.Point(X(p.X), Y(p.Y)));
            canvas.Children.Add(line);
        }
        // At most six labels fit under the line; the rest are skipped evenly.
        int step = Math.Max(1, (int)Math.Ceiling(xs.Count / 6.0));
        for (int i = 0; i < xs.Count; i += step)
        {
            var label = Ui.Text(xs[i], 9, fg: Theme.Secondary);
            Canvas.SetLeft(label, X(xs[i]) - 14);
            Canvas.SetTop(label, H - Pad);
            canvas.Children.Add(label);
        }

        var legend = new WrapPanel();
        for (int i = 0; i < b.Series.Count; i++)
        {
            var dot = Ui.Dot(colors[i % colors.Length]);
            dot.Margin = new Thickness(0, 0, 5, 0);
            var name = Ui.Text(b.Series[i].Name, 11.5, fg: Theme.Secondary);
            name.Margin = new Thickness(0, 0, 12, 0);
            legend.Children.Add(dot);
            legend.Children.Add(name);
        }
        return Ui.Stack(4, new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = canvas, HorizontalAlignment = HorizontalAlignment.Left }, legend);
    }

    private static UIElement Image(DisplayImage img, Uri? folder)
    {
        // Only a bare file name in the display's own folder is loaded.
        UIElement picture = folder != null && Display.ImageUrl(img.Src, folder) is { } url
            ? new System.Windows.Controls.Image
            {
                Source = new BitmapImage(url),
                Stretch = Stretch.Uniform,
                MaxHeight = 280,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = img.Alt.Length > 0 ? img.Alt : null,
            }
            : MainColumn.IconText(Glyph.Picture, img.Alt.Length > 0 ? img.Alt : "An image that could not be shown.", Theme.Secondary, wrap: true);
        if (img.Credit.Length == 0) return picture;
        return Ui.Stack(3, picture, Ui.Text(img.Credit, 10.5, fg: Theme.Secondary, italic: true, wrap: true));
    }
}
