using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Evnenex.App;

/// <summary>The notification-area presence: a icon, a tooltip, a balloon when something goes
/// wrong and nobody's looking, and a menu when somebody is. It's the only place a recording
/// lives while the window is hidden, so recording health shows here and nowhere cuter.</summary>
public sealed class Tray : IDisposable
{
    readonly NotifyIcon icon;
    readonly ContextMenuStrip menu = new();
    readonly Dictionary<TrayState, Icon> icons = [];
    readonly Icon baseIcon;
    TrayState? shown;

    [DllImport("user32.dll")] static extern bool DestroyIcon(nint handle);

    public event Action? Click;
    public event Action? NoticeClicked;
    public event Action<ContextMenuStrip>? MenuOpening;

    public Tray()
    {
        using var s = typeof(Tray).Assembly.GetManifestResourceStream("evnenex.ico")!;
        // Loaded at the small icon size so the base mark matches the bitmap MakeIcon draws over
        // it.
        baseIcon = new Icon(s, SystemInformation.SmallIconSize);
        // Handlers fill the menu before it opens, and clearing Cancel lets it open even when it
        // had no items as the Opening event began.
        menu.Opening += (_, e) => { MenuOpening?.Invoke(menu); e.Cancel = false; };
        icon = new NotifyIcon
        {
            Icon = baseIcon, Text = "evnenex", Visible = true, ContextMenuStrip = menu,
        };
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Click?.Invoke(); };
        icon.BalloonTipClicked += (_, _) => NoticeClicked?.Invoke();
    }

    /// Set the icon for a state and its tooltip. Every state but Idle draws a coloured dot
    /// inside a white rim over the base mark; Idle is the bare mark.
    public void Show(TrayState state, string tip)
    {
        // Swap the icon only on a state change; tooltip updates alone reuse the current one.
        if (shown != state) { icon.Icon = MakeIcon(state); shown = state; }
        // NotifyIcon.Text takes at most 127 characters, so clamp in case the tip gets wordy.
        icon.Text = tip.Length > 127 ? tip[..126] + "…" : tip;
    }

    Icon MakeIcon(TrayState state)
    {
        // Idle is the bare mark, so it is never cached or drawn.
        if (state == TrayState.Idle) return baseIcon;
        // Each dotted icon is drawn once per state and reused after that.
        if (icons.TryGetValue(state, out var i)) return i;
        var dot = state switch
        {
            TrayState.Recording => Color.FromArgb(224, 43, 43),
            TrayState.Paused => Color.FromArgb(138, 138, 138),
            TrayState.Starting => Color.FromArgb(98, 184, 174),   // teal: a thing in flight
            _ => Color.FromArgb(240, 140, 26),                    // warning, note, countdown
        };
        var size = SystemInformation.SmallIconSize;
        using var bmp = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(baseIcon, new Rectangle(0, 0, size.Width, size.Height));
            // At 16 px, d is 9. The rim covers 6 to 15 and the fill covers 7 to 14, leaving a 1 px
            // white ring.
            int d = size.Width * 9 / 16;
            using var rim = new SolidBrush(Color.White);
            using var fill = new SolidBrush(dot);
            g.FillEllipse(rim, size.Width - d - 1, size.Height - d - 1, d + 1, d + 1);
            g.FillEllipse(fill, size.Width - d, size.Height - d, d - 1, d - 1);
            // Paused reads as a different shape too, not just another colour.
            if (state == TrayState.Paused)
            {
                using var bars = new SolidBrush(Color.White);
                // Bars are at least 1 px wide at any size. At d 9 they are 1 px wide and 4 px
                // high.
                int w = Math.Max(1, d / 5);
                g.FillRectangle(bars, size.Width - d + d / 4, size.Height - d + d / 4, w, d / 2);
                g.FillRectangle(bars, size.Width - d / 2 + d / 8, size.Height - d + d / 4, w, d / 2);
            }
        }
        var drawn = Icon.FromHandle(bmp.GetHicon());
        icons[state] = drawn;
        return drawn;
    }

    /// Opens the menu from code: through NotifyIcon's own private ShowContextMenu when it is
    /// there, otherwise by raising MenuOpening and showing the strip at the cursor.
    public void ShowMenu()
    {
        var m = typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (m != null) { m.Invoke(icon, null); return; }
        MenuOpening?.Invoke(menu);
        menu.Show(Cursor.Position);
    }

    public void Notice(string title, string body) =>
        icon.ShowBalloonTip(10_000, title, body, ToolTipIcon.None);

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area right away.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        // The dotted icons wrap handles from GetHicon, which only DestroyIcon frees.
        foreach (var i in icons.Values) { DestroyIcon(i.Handle); i.Dispose(); }
        baseIcon.Dispose();
    }
}
