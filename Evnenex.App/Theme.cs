using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Evnenex.App;

/// <summary>Brand tokens + runtime light/dark switching.
/// All brushes resolve their variant at ACCESS time against the current
/// resolved theme, so code that reads a token *when rendering* gets the
/// right colors. Views don't auto-refresh on theme flip; listeners rebuild
/// on <see cref="Changed"/>.</summary>
internal static class Theme
{
    /// <summary>null = follow the Windows app theme.</summary>
    public static bool? Override;
    /// <summary>null = follow the OS animation setting (ClientAreaAnimation).
    /// Read at animation-decision sites.</summary>
    public static bool? NoMotionOverride;
    public static bool Reduced =>
        NoMotionOverride ?? !SystemParameters.ClientAreaAnimation;
    public static bool Dark => Override ?? systemDark;
    public static event Action? Changed;

    /// <summary>
    /// This is read once at type initialisation and afterwards updated only by the Watch handler.
    /// </summary>
    private static bool systemDark = ReadSystemDark();
    private static bool ReadSystemDark()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark applies only when the value exists, is a DWORD and is 0. A missing key, any
            // other type, or any exception means light.
            return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    private static bool watching;
    public static void Watch()
    {
        if (watching) return;
        watching = true;
        // The captured dispatcher belongs to the caller's thread, so Watch must be called from the
        // UI thread.
        var ui = Dispatcher.CurrentDispatcher;
        // WM_SETTINGCHANGE fires on a system thread — hop before notifying.
        SystemEvents.UserPreferenceChanged += (_, _) => ui.InvokeAsync(() =>
        {
            bool v = ReadSystemDark();
            // UserPreferenceChanged fires for many unrelated settings, so Changed is raised only
            // on a real light/dark flip.
            if (v == systemDark) return;
            systemDark = v;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared through these static fields.
    /// </summary>
    private static Brush B(byte r, byte g, byte b, byte a = 255)
    { var s = new SolidColorBrush(Color.FromArgb(a, r, g, b)); s.Freeze(); return s; }

    /// <summary>
    /// Dark is re-checked on every access, so a brush held from an earlier read keeps its old
    /// variant.
    /// </summary>
    public static Brush Teal => Dark ? TealD : TealL;
    public static Brush OnTeal => Dark ? OnTealD : OnTealL;
    public static Brush Bg => Dark ? BgD : BgL;
    public static Brush Text => Dark ? TextD : TextL;
    public static Brush Secondary => Dark ? SecD : SecL;
    public static Brush Card => Dark ? CardD : CardL;
    public static Brush Line => Dark ? LineD : LineL;
    public static Brush Input => Dark ? InputD : InputL;
    public static Brush InputBorder => Dark ? InputBorderD : InputBorderL;
    public static Brush Red => Dark ? RedD : RedL;
    public static Brush Orange => Dark ? OrangeD : OrangeL;
    public static Brush Green => Dark ? GreenD : GreenL;
    public static Brush Purple => Dark ? PurpleD : PurpleL;
    public static Brush Gray => Dark ? GrayD : GrayL;

    // Light variants are tuned for contrast on small text over a light background.
    private static readonly Brush TealL = B(29, 106, 100), TealD = B(98, 184, 174);
    private static readonly Brush OnTealL = B(255, 255, 255), OnTealD = B(13, 20, 18);
    private static readonly Brush BgL = B(243, 243, 243), BgD = B(32, 32, 32);
    private static readonly Brush TextL = B(27, 27, 27), TextD = B(240, 240, 240);
    private static readonly Brush SecL = B(107, 107, 107), SecD = B(163, 163, 163);
    private static readonly Brush CardL = B(0, 0, 0, 20), CardD = B(255, 255, 255, 20);
    private static readonly Brush LineL = B(0, 0, 0, 38), LineD = B(255, 255, 255, 46);
    // chip on Bg: white-on-#F3F3F3 was ~1.07:1, the chip disappeared
    private static readonly Brush InputL = B(255, 255, 255), InputD = B(43, 43, 43);
    private static readonly Brush InputBorderL = B(180, 180, 180), InputBorderD = B(92, 92, 92);
    private static readonly Brush RedL = B(209, 52, 56), RedD = B(255, 107, 107);
    private static readonly Brush OrangeL = B(199, 91, 0), OrangeD = B(255, 169, 77);
    private static readonly Brush GreenL = B(30, 123, 69), GreenD = B(92, 203, 138);
    private static readonly Brush PurpleL = B(123, 63, 191), PurpleD = B(181, 140, 240);
    private static readonly Brush GrayL = B(138, 138, 138), GrayD = B(154, 154, 154);

    /// <summary>Sticky system-health banner (both themes — always red).</summary>
    public static readonly Brush BannerBg = B(204, 51, 26);
    public static readonly Brush BannerFix = B(179, 38, 13);

    /// <summary>Per-speaker color, deterministic from the name (hue sextant
    /// from a djb2 hash of the name). Cached so a chip keeps its color
    /// across re-renders.</summary>
    public static Brush Speaker(string name)
    {
        // Speaker colours do not depend on the theme, so a cached brush is valid in both themes. A
        // null name throws.
        if (speakers.TryGetValue(name, out var cached)) return cached;
        // uint 32-bit wrapping hash
        uint h = 5381u;
        // The hash runs over Unicode scalar values, so a surrogate pair counts as one step of h *
        // 33 + c.
        foreach (var rune in name.EnumerateRunes())
            h = unchecked(h * 33u + (uint)rune.Value);
        // Worked example: h % 360 = 90 gives hue 1.5, sextant 1 and frac 0.5. That yields (0.54,
        // 0.72, 0.36), which is bytes (138, 184, 92).
        double hue = h % 360u / 360.0 * 6.0;               // 0..6 sextants
        int sextant = (int)Math.Floor(hue);
        double frac = hue - sextant;
        const double s = 0.36;
        // Every channel stays within 0.36 to 0.72, so all speaker colours are mid-tones. Across a
        // sextant, darkUp falls from 0.72 to 0.36 while darkDown rises.
        double darkUp = 0.72 * (1 - frac * 0.5);
        double darkDown = 0.72 * (1 - (1 - frac) * 0.5);
        var (r, g, b) = (sextant % 6) switch
        {
            0 => (0.72, darkDown, s),
            1 => (darkUp, 0.72, s),
            2 => (s, 0.72, darkDown),
            3 => (s, darkUp, 0.72),
            4 => (darkDown, s, 0.72),
            _ => (0.72, s, darkUp),
        };
        var brush = B((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
        speakers[name] = brush;
        return brush;
    }
    private static readonly Dictionary<string, Brush> speakers = new();

    /// <summary>A frozen copy of the brush with its alpha scaled by
    /// <paramref name="alpha"/>, e.g. the speaker-chip wash.</summary>
    public static Brush Fade(Brush b, double alpha)
    {
        // Alpha is expected in the range 0 to 1 and scales the existing alpha. For example, 0.15
        // on an opaque brush gives 38, and on CardL (a = 20) gives 3.
        var c = ColorOf(b);
        var f = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Round(255 * alpha * c.A / 255),
            c.R, c.G, c.B));
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Any non-solid brush is treated as gray.
    /// </summary>
    public static Color ColorOf(Brush b) =>
        b is SolidColorBrush s ? s.Color : Colors.Gray;

    /// <summary>Segoe Fluent Icons, MDL2 fallback.</summary>
    public static readonly FontFamily IconFont =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");
}
