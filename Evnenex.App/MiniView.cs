/*
 * Draws a 52-pixel round dock chip in layers: a teal disc, a four-bar wave glyph, a busy dot and a
 * state ring. The ring is added last, so it draws on top. Refresh reads the session store and sets
 * the ring's visibility, color and pulse, and the dot's visibility. It runs once at construction,
 * again on Loaded, and on every store Changed event while the chip is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Evnenex.App;

/// <summary>The dock chip: the teal brand mark with a ring for the session's
/// recording state (red while recording, orange otherwise) and a busy dot
/// while work is in flight.</summary>
internal sealed class MiniView : Grid
{
    private readonly SessionStore S;
    private readonly Ellipse ring;       // session ring: red = recording, orange = otherwise
    private readonly Ellipse dot;        // busy indicator
    private bool pulsing;

    public MiniView(SessionStore store)
    {
        S = store;
        Width = 52; Height = 52;
        Background = Brushes.Transparent;

        Children.Add(new Ellipse
        {
            Fill = Theme.Teal, Margin = new Thickness(4),
            Effect = new DropShadowEffect
                { BlurRadius = 5, ShadowDepth = 1, Opacity = 0.35 },
        });
        // Audio-wave glyph inside, the brand's variant-A mark
        var glyph = new Canvas { Width = 24, Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        // Bars are centered on y=12 and each h is a bar's length. For example, h=20.64 spans
        // y=1.68 to 22.32.
        double[] x = [2.76, 8.92, 15.08, 21.24], h = [6.16, 20.64, 12.32, 4.16];
        for (int i = 0; i < 4; i++)
            glyph.Children.Add(new Line
            {
                X1 = x[i], X2 = x[i], Y1 = 12 - h[i] / 2, Y2 = 12 + h[i] / 2,
                Stroke = Theme.OnTeal, StrokeThickness = 3.08,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        Children.Add(glyph);

        dot = Ui.BusyDot(Theme.OnTeal);
        dot.HorizontalAlignment = HorizontalAlignment.Right;
        dot.VerticalAlignment = VerticalAlignment.Bottom;
        dot.Margin = new Thickness(0, 0, 12, 12);
        Children.Add(dot);

        // The 3-pixel stroke is drawn inside the ellipse's bounds, so with a margin of 1 it fills
        // the band that ends at the disc's 4-pixel margin.
        ring = new Ellipse { StrokeThickness = 3, Margin = new Thickness(1),
            Visibility = Visibility.Collapsed };
        Children.Add(ring);

        Loaded += (_, _) =>
        {
            // Changed is a multicast event → detach before attach so
            // reloaded chips don't stack subscribers.
            S.Changed -= Refresh;
            S.Changed += Refresh;
            Refresh();
        };
        // Detaching here stops a chip that has been removed from still updating.
        Unloaded += (_, _) => S.Changed -= Refresh;
        // Sets the state before the first layout. The Loaded call catches changes made while the
        // chip was detached.
        Refresh();
    }

    private void Refresh()
    {
        // The ring is hidden when there is no session and once the session has ended.
        bool show = S.HasSession && S.Rec != Rec.Ended;
        ring.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            ring.Stroke = S.Rec == Rec.Recording ? Theme.Red : Theme.Orange;
        bool wantPulse = show && S.Rec == Rec.Recording && !Theme.Reduced;
        if (wantPulse != pulsing)
        {
            // Tracks whether an animation is running, so it is only started or cleared when the
            // wanted state flips.
            pulsing = wantPulse;
            if (wantPulse)
                ring.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                        1, 0.35, TimeSpan.FromSeconds(0.9))
                        { AutoReverse = true,
                          RepeatBehavior = System.Windows.Media
                              .Animation.RepeatBehavior.Forever });
            else
            {
                // Passing null removes the animation. Full opacity is then set explicitly.
                ring.BeginAnimation(OpacityProperty, null);
                ring.Opacity = 1;
            }
        }
        dot.Visibility = S.Busy.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
