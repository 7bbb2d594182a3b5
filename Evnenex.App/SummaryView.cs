/*
 * Shows the running notes as a scrolling list, rebuilt from the store's summary. Refresh skips
 * work when the last model is Same as the current one and Finished has not changed. Otherwise it
 * builds a new panel: a placeholder when the summary is empty, a "Final notes" tag when final,
 * then each section with its items. The finished panel replaces Content in one step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Evnenex.Core;

namespace Evnenex.App;

/// <summary>The running notes. Rebuilt only when the model changed.</summary>
internal sealed class SummaryView : ScrollViewer
{
    private readonly SessionStore S;
    private SummaryModel? last;
    /// <summary>
    /// Tracked apart from the model because the empty placeholder's text depends on Finished even
    /// when the model is unchanged.
    /// </summary>
    private bool lastFinished;

    public SummaryView(SessionStore store)
    {
        S = store;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Refresh();
    }

    public void Refresh()
    {
        var model = S.Summary;
        // On the first call last is null, so the notes are always built once.
        if (last != null && last.Same(model) && lastFinished == S.Finished) return;
        last = model;
        lastFinished = S.Finished;

        var root = new StackPanel { Margin = new Thickness(12) };
        // The placeholder does not return early, so the final tag and the sections are still built
        // after it.
        if (model.IsEmpty)
            root.Children.Add(Ui.Empty(Glyph.List,
                S.Finished ? "No notes for this session." :
                "Notes appear here after about a minute and a half of talk, a running summary a few minutes in. After Stop, the final notes take a minute or so."));

        if (model.Final)
        {
            var tag = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            tag.Children.Add(Ui.Icon(Glyph.Check, 11, Theme.Teal));
            var label = Ui.Text("Final notes", 11.5, FontWeights.Medium, Theme.Teal, selectable: false);
            label.Margin = new Thickness(5, 0, 0, 0);
            tag.Children.Add(label);
            root.Children.Add(tag);
        }

        foreach (var s in model.Sections)
        {
            var sec = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            sec.Children.Add(Ui.Text(s.Title.ToUpperInvariant(), 11, FontWeights.Bold, Theme.Teal, selectable: false));
            foreach (var item in s.Items)
            {
                var row = new Grid { Margin = new Thickness(0, 5, 0, 0) };
                // A fixed 17-unit column keeps item text lined up whether the marker is a box or a
                // dot.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Checklist sections get a small square outline as their marker; other sections
                // get a 4-unit dot.
                FrameworkElement mark = s.Checklist
                    ? new Border
                    {
                        Width = 9, Height = 9,
                        BorderBrush = Theme.Secondary, BorderThickness = new Thickness(1.2),
                        CornerRadius = new CornerRadius(1.5),
                    }
                    : new Ellipse { Width = 4, Height = 4, Fill = Theme.Secondary };
                mark.HorizontalAlignment = HorizontalAlignment.Left;
                mark.VerticalAlignment = VerticalAlignment.Top;
                mark.Margin = new Thickness(1, 6, 0, 0);
                row.Children.Add(mark);

                var t = Ui.Text(item, 13, selectable: true);
                Grid.SetColumn(t, 1);
                row.Children.Add(t);
                sec.Children.Add(row);
            }
            root.Children.Add(sec);
        }

        Content = root;
    }
}
