/*
 * Builds and manages the floating, always-on-top windows of a session: a main panel, a small
 * draggable icon that replaces it when minimized, and one panel per display id. Tool creates
 * windows that do not take focus when shown or clicked, except when the user clicks an editable
 * text box. SessionWindowController switches between the main window and the icon, saves window
 * frames to Settings as comma-separated numbers, and keeps restored frames on a visible work area.
 * RootView picks which view the main window shows from store flags on every Changed event and lays
 * a toast over it. The constructor wires the store callbacks, and Close removes them before it
 * closes the windows.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using Rect = System.Windows.Rect;
using Window = System.Windows.Window;

namespace Evnenex.App;

internal static class Tool
{
    /// <summary>
    /// GWL_EXSTYLE selects the extended style word. WS_EX_NOACTIVATE stops a click from activating
    /// the window, and WS_EX_TOOLWINDOW keeps the window out of the task switcher.
    /// </summary>
    private const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80;
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Turning the style on sets both flags, while turning it off clears only the no-activate flag,
    /// so the tool-window flag stays. Before a handle exists the call does nothing, which is why
    /// callers run it from SourceInitialized.
    /// </summary>
    public static void SetNoActivate(Window w, bool on)
    {
        nint h = new WindowInteropHelper(w).Handle;
        if (h == IntPtr.Zero) return;
        int ex = GetWindowLong(h, GWL_EXSTYLE);
        ex = on ? ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW : ex & ~WS_EX_NOACTIVATE;
        SetWindowLong(h, GWL_EXSTYLE, ex);
    }

    public static void DarkTitle(Window w)
    {
        nint h = new WindowInteropHelper(w).Handle;
        if (h == IntPtr.Zero) return;
        int dark = Theme.Dark ? 1 : 0;
        // Theme.Dark is passed as a 4-byte int flag. The return value is ignored and any exception
        // is swallowed, so if the call fails the title bar stays as it was.
        try { DwmSetWindowAttribute(h, 20, ref dark, 4); } catch { }
    }

    /// <summary>
    /// Walks up from the clicked element and returns the first TextBox ancestor, or null at the
    /// root. Visuals are walked through their visual parent. Other elements, such as text content
    /// elements, have no visual parent, so their logical parent is used.
    /// </summary>
    private static TextBox? FindTextBox(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is TextBox tb) return tb;
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// typing is true for windows that hold input fields. It lets a click on an editable text box
    /// activate the window, which otherwise never takes focus.
    /// </summary>
    public static Window Make(string title, double w, double h, double minW, double minH, bool typing)
    {
        var win = new Window
        {
            Title = title,
            Width = w,
            Height = h,
            MinWidth = minW,
            MinHeight = minH,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = System.Windows.ResizeMode.CanResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = Theme.Bg,
            UseLayoutRounding = true,
        };
        // The window handle exists only from SourceInitialized on, so the style and title bar are
        // applied there.
        win.SourceInitialized += (_, _) =>
        {
            SetNoActivate(win, true);
            DarkTitle(win);
        };
        if (typing)
        {
            // The preview (tunneling) event runs before the text box handles the click. The window
            // is made activatable and focused first, so the box can take keyboard focus. Clicks on
            // read-only boxes or anywhere else leave the window non-activating.
            win.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
            {
                var tb = FindTextBox(e.OriginalSource as DependencyObject);
                if (tb != null && !tb.IsReadOnly)
                {
                    SetNoActivate(win, false);
                    win.Activate();
                    tb.Focus();
                }
            }));
            // When focus leaves, no-activate is restored, so later clicks outside text boxes do
            // not take focus again.
            win.Deactivated += (_, _) => SetNoActivate(win, true);
        }
        return win;
    }

    /// <summary>
    /// Creates a borderless, transparent square that cannot be resized and never activates, used as
    /// the minimized icon.
    /// </summary>
    public static Window MakeIcon(double size)
    {
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            Width = size,
            Height = size,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        win.SourceInitialized += (_, _) => SetNoActivate(win, true);
        return win;
    }
}

public sealed class SessionWindowController
{
    private readonly SessionStore store;
    private readonly Window main, mini;
    private MiniView miniView;
    /// <summary>
    /// Refreshes the icon's tooltip clock every second while the icon is shown. It is stopped
    /// whenever the icon is hidden.
    /// </summary>
    private readonly DispatcherTimer tipTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// panels holds the live window for each display id. openDisplays lists the ids that are meant
    /// to be open, in the order they were opened, and sets both visibility and cascade rank.
    /// </summary>
    private readonly Dictionary<string, Window> panels = new();
    private readonly List<string> openDisplays = new();
    private readonly Action rememberLater;
    /// <summary>
    /// expanded mirrors store.AgentSetup. moving blocks frame saving while a programmatic resize
    /// settles. closing lets a real close go through instead of being turned into a hide.
    /// </summary>
    private bool expanded, moving, closing;
    /// <summary>
    /// Holds the main window's frame from before expanding, so collapsing can put it back.
    /// </summary>
    private Rect? normalFrame;

    private const string FrameKey = "sessionWindowFrame", MiniKey = "sessionMini", MiniOriginKey = "sessionMiniOrigin";
    private static readonly Size NormalSize = new(380, 560), ExpandedSize = new(720, 720), DisplaySize = new(420, 480);
    private const double MiniSize = 52;

    public bool IsMini { get; private set; }
    public bool IsVisible => main.IsVisible || mini.IsVisible;

    public SessionWindowController(SessionStore store)
    {
        this.store = store;
        // The minimized state is restored only when a session exists, so without a session the
        // main window always opens normally.
        IsMini = store.HasSession && Settings.Bool(MiniKey, false);
        Theme.Watch();

        main = Tool.Make("evnenex", NormalSize.Width, NormalSize.Height, 340, 380, true);
        main.Content = BuildRoot(store);
        main.Closing += (_, e) =>
        {
            // A user close is cancelled and becomes a hide. Only Close, which sets closing first,
            // really closes the window.
            if (!closing) { e.Cancel = true; Hide(); }
        };
        rememberLater = Debounced(Remember);
        main.LocationChanged += (_, _) => rememberLater();
        main.SizeChanged += (_, _) => rememberLater();
        // The frame is applied before the window is first shown, so it never appears at the
        // default position.
        Apply(main, StartFrame());

        mini = Tool.MakeIcon(MiniSize);
        miniView = (MiniView)BuildMini(store);
        mini.Content = miniView;
        WireMini();

        store.OnMinimize = Minimize;
        store.OnOpenDisplay = OpenDisplay;
        store.Changed += OnStore;
        Theme.Changed += OnTheme;
        tipTimer.Tick += (_, _) => UpdateTip();
    }

    internal static FrameworkElement BuildRoot(SessionStore store) => new RootView(store);
    internal static FrameworkElement BuildMini(SessionStore store) => new MiniView(store);

    public void Close()
    {
        closing = true;
        store.Changed -= OnStore;
        Theme.Changed -= OnTheme;
        tipTimer.Stop();
        // The list is copied because each panel's Closed handler removes the panel from panels
        // during the loop.
        foreach (var p in panels.Values.ToList()) p.Close();
        main.Close();
        mini.Close();
    }

    /// <summary>
    /// Sets the new background and rebuilds the root, icon and display contents so they use the
    /// current Theme values. A panel whose model is gone keeps its old content.
    /// </summary>
    private void OnTheme()
    {
        main.Background = Theme.Bg;
        main.Content = BuildRoot(store);
        Tool.DarkTitle(main);
        miniView = (MiniView)BuildMini(store);
        mini.Content = miniView;
        UpdateTip();
        foreach (var (id, p) in panels)
        {
            p.Background = Theme.Bg;
            Tool.DarkTitle(p);
            var model = store.DisplayModel(id);
            if (model != null) p.Content = DisplayView.Build(model);
        }
    }

    private void OnStore()
    {
        // Enlarges the main window while agent setup is active and shrinks it back afterwards.
        if (store.AgentSetup != expanded) SetExpanded(store.AgentSetup);
    }

    /// <summary>
    /// When minimized, expand=true restores the main window and expand=false shows only the icon.
    /// Otherwise the last frame is reused if enough of it is on screen, else the start frame is
    /// used, and the result is clamped into a work area.
    /// </summary>
    public void Show(bool expand = false)
    {
        if (expand && IsMini) { SetMinimized(false); return; }
        if (IsMini) { ShowMini(); return; }
        var f = Frame(main);
        Apply(main, Clamp(OnScreen(f) ? f : StartFrame()));
        main.Show();
        SyncDisplays();
    }

    public void Hide()
    {
        main.Hide();
        mini.Hide();
        tipTimer.Stop();
        SyncDisplays();
    }

    public void Minimize()
    {
        // Setup is closed and the window shrunk first, so restoring later brings back the normal
        // size rather than the enlarged one.
        if (store.AgentSetup) { store.CloseSetup(); SetExpanded(false); }
        SetMinimized(true);
    }

    /// <summary>
    /// Returns early when the state is unchanged. The choice is saved only when a session exists,
    /// matching how the constructor restores it.
    /// </summary>
    public void SetMinimized(bool on)
    {
        if (on == IsMini) return;
        IsMini = on;
        if (store.HasSession) Settings.Set(MiniKey, on);
        if (on)
        {
            if (store.HasSession) store.ShowSettings = false;
            // The icon is placed from the main window's current frame, before the main window
            // hides.
            ShowMini();
            main.Hide();
        }
        else
        {
            tipTimer.Stop();
            var f = Frame(main);
            Apply(main, Clamp(OnScreen(f) ? f : StartFrame()));
            main.Show();
            mini.Hide();
        }
        SyncDisplays();
    }

    /// <summary>
    /// A saved icon position is used if the icon would overlap any work area. Otherwise the icon
    /// goes at the main window's top-right corner. For example, a main frame of (1000, 50, 380,
    /// 560) puts the icon at (1328, 50).
    /// </summary>
    private Rect MiniFrame()
    {
        if (Settings.Str(MiniOriginKey) is { } pos && ParseNumbers(pos, 2) is { } v)
        {
            var r = new Rect(v[0], v[1], MiniSize, MiniSize);
            if (WorkAreas().Any(a => a.IntersectsWith(r))) return r;
        }
        var m = Frame(main);
        if (!OnScreen(m)) m = StartFrame();
        return new Rect(m.Right - MiniSize, m.Top, MiniSize, MiniSize);
    }

    private void ShowMini()
    {
        Apply(mini, MiniFrame());
        UpdateTip();
        mini.Show();
        tipTimer.Start();
    }

    private void UpdateTip()
    {
        if (!store.HasSession) { miniView.ToolTip = "evnenex"; return; }
        // Elapsed time is measured from store.Info.Started to now in milliseconds and formatted by
        // SessionModel.Clock.
        string s = Evnenex.Core.SessionModel.Clock((long)(DateTime.Now - store.Info.Started).TotalMilliseconds);
        switch (store.Rec)
        {
            case Rec.Recording: miniView.ToolTip = $"evnenex — Recording {s}"; break;
            case Rec.Paused: miniView.ToolTip = $"evnenex — Paused {s}"; break;
            default: miniView.ToolTip = store.Finished ? "evnenex — Finished" : "evnenex — Ended"; break;
        }
    }

    private void WireMini()
    {
        (int X, int Y)? downAt = null;
        Point origin = default;
        bool dragged = false;
        mini.MouseLeftButtonDown += (_, e) =>
        {
            // MousePosition reports screen pixels while Left and Top are in DIPs, so the drag works
            // on pixel deltas from the press point and divides by the DPI scale before adding to the
            // DIP origin. At 150% scale, a 30 px move shifts the icon by 20 DIPs.
            downAt = MousePosition(); origin = new Point(mini.Left, mini.Top); dragged = false;
            mini.CaptureMouse(); e.Handled = true;
        };
        mini.MouseMove += (_, _) =>
        {
            if (downAt is not { } d || !mini.IsMouseCaptured) return;
            var n = MousePosition();
            double dx = n.X - d.X, dy = n.Y - d.Y;
            // Movement under 3 pixels from the press point counts as a click, so a little jitter
            // still restores the main window on release.
            if (Math.Sqrt(dx * dx + dy * dy) > 3) dragged = true;
            if (!dragged) return;
            var dpi = VisualTreeHelper.GetDpi(mini);
            mini.Left = origin.X + dx / dpi.DpiScaleX;
            mini.Top = origin.Y + dy / dpi.DpiScaleY;
        };
        mini.MouseLeftButtonUp += (_, _) =>
        {
            if (downAt == null) return;
            downAt = null;
            mini.ReleaseMouseCapture();
            // A drag saves the new icon position. A plain click restores the main window.
            if (dragged) Settings.Set(MiniOriginKey, Fmt(mini.Left, mini.Top));
            else SetMinimized(false);
        };
    }

    /// <summary>
    /// Creates each display panel once and reuses it. Closing the panel removes its entries, so the
    /// next open builds a new one. A missing model opens nothing.
    /// </summary>
    public void OpenDisplay(string id)
    {
        var model = store.DisplayModel(id);
        if (model == null) return;
        if (!panels.TryGetValue(id, out var panel))
        {
            // The panel title falls back to the app name when the agent name is empty.
            panel = Tool.Make(model.Meta.Agent.Length == 0 ? "evnenex" : model.Meta.Agent, DisplaySize.Width, DisplaySize.Height, 300, 260, false);
            panel.Content = DisplayView.Build(model);
            var later = Debounced(() =>
            {
                if (panels.TryGetValue(id, out var p))
                    Settings.Set("displayFrame." + id, Fmt(p.Left, p.Top, p.Width, p.Height));
            });
            panel.LocationChanged += (_, _) => later();
            panel.SizeChanged += (_, _) => later();
            panel.Closed += (_, _) =>
            {
                panels.Remove(id);
                openDisplays.Remove(id);
                model.SetOpen(false);
            };
            panels[id] = panel;
            Apply(panel, DisplayStartFrame(id));
        }
        if (!openDisplays.Contains(id)) openDisplays.Add(id);
        model.SetOpen(true);
        SyncDisplays();
        // The panel appears only while the main window is showing. Otherwise SyncDisplays shows it
        // later.
        if (main.IsVisible && !IsMini) panel.Show();
    }

    /// <summary>
    /// A saved frame must be at least 300 by 260, the panel's minimum size, and mostly on screen.
    /// Otherwise panels cascade to the left of the main window.
    /// </summary>
    private Rect DisplayStartFrame(string id)
    {
        if (Settings.Str("displayFrame." + id) is { } s && ParseNumbers(s, 4) is { } v
            && v[2] >= 300 && v[3] >= 260)
        {
            var r = new Rect(v[0], v[1], v[2], v[3]);
            if (OnScreen(r)) return Clamp(r);
        }
        var m = Frame(main);
        if (!OnScreen(m)) m = StartFrame();
        // A new id is not yet in openDisplays when this runs from OpenDisplay, so its rank is
        // Count, the index it is about to get.
        int rank = openDisplays.Contains(id) ? openDisplays.IndexOf(id) : openDisplays.Count;
        // Each rank moves the panel 24 further left and 28 lower. With main at Left 1000, Top 50
        // and rank 2, x = 1000 − 420 − 12 − 48 = 520 and y = 106, before Clamp.
        return Clamp(new Rect(m.Left - DisplaySize.Width - 12 - rank * 24, m.Top + rank * 28, DisplaySize.Width, DisplaySize.Height));
    }

    /// <summary>
    /// Display panels are shown only while the main window is visible and not minimized, and only
    /// for ids in openDisplays. All other panels are hidden, not closed.
    /// </summary>
    private void SyncDisplays()
    {
        bool show = main.IsVisible && !IsMini;
        foreach (var (id, p) in panels.ToList())
        {
            if (show && openDisplays.Contains(id)) { if (!p.IsVisible) p.Show(); }
            else if (p.IsVisible) p.Hide();
        }
    }

    /// <summary>
    /// An unset Left or Top reads as NaN and is treated as 0.
    /// </summary>
    private static Rect Frame(Window w) =>
        new(double.IsNaN(w.Left) ? 0 : w.Left, double.IsNaN(w.Top) ? 0 : w.Top, w.Width, w.Height);

    private static void Apply(Window w, Rect r) { w.Left = r.X; w.Top = r.Y; w.Width = r.Width; w.Height = r.Height; }

    /// <summary>
    /// Screen reports work areas in physical pixels. Each is divided by the main window's DPI scale
    /// to get DIPs. If no screens are reported, the primary screen size is used, so the list is
    /// never empty.
    /// </summary>
    private List<Rect> WorkAreas()
    {
        var list = new List<Rect>();
        var dpi = VisualTreeHelper.GetDpi(main);
        double sx = dpi.DpiScaleX, sy = dpi.DpiScaleY;
        foreach (var s in System.Windows.Forms.Screen.AllScreens)
        {
            var wa = s.WorkingArea;
            list.Add(new Rect(wa.X / sx, wa.Y / sy, wa.Width / sx, wa.Height / sy));
        }
        if (list.Count == 0) list.Add(new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
        return list;
    }

    private Rect Primary()
    {
        var dpi = VisualTreeHelper.GetDpi(main);
        if (System.Windows.Forms.Screen.PrimaryScreen is not { } s) return WorkAreas()[0];
        var wa = s.WorkingArea;
        return new Rect(wa.X / dpi.DpiScaleX, wa.Y / dpi.DpiScaleY, wa.Width / dpi.DpiScaleX, wa.Height / dpi.DpiScaleY);
    }

    private static double Overlap(Rect a, Rect b)
    {
        var i = Rect.Intersect(a, b);
        return i.IsEmpty ? 0 : i.Width * i.Height;
    }

    /// <summary>
    /// A frame counts as on screen when it overlaps some work area by more than 120 by 80 DIPs.
    /// </summary>
    private bool OnScreen(Rect f) =>
        WorkAreas().Any(a =>
        {
            var i = Rect.Intersect(a, f);
            return !i.IsEmpty && i.Width > 120 && i.Height > 80;
        });

    /// <summary>
    /// Picks the work area with the largest overlap, shrinks the frame to fit it, then shifts the
    /// frame inside it. With an area spanning 0 to 1920, a frame at x = 1800 with width 380 moves
    /// to x = 1540.
    /// </summary>
    private Rect Clamp(Rect f)
    {
        var area = WorkAreas().OrderByDescending(a => Overlap(a, f)).First();
        double w = Math.Min(f.Width, area.Width), h = Math.Min(f.Height, area.Height);
        double x = Math.Min(Math.Max(f.X, area.Left), area.Right - w);
        double y = Math.Min(Math.Max(f.Y, area.Top), area.Bottom - h);
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// A saved frame must be at least 340 by 380, the main window's minimum size. The fallback sits
    /// 16 DIPs from the right edge and 12 from the top of the primary work area.
    /// </summary>
    private Rect StartFrame()
    {
        if (Settings.Str(FrameKey) is { } s && ParseNumbers(s, 4) is { } v
            && v[2] >= 340 && v[3] >= 380)
        {
            var r = new Rect(v[0], v[1], v[2], v[3]);
            if (OnScreen(r)) return Clamp(r);
        }
        var area = Primary();
        return new Rect(area.Right - NormalSize.Width - 16, area.Top + 12, NormalSize.Width, NormalSize.Height);
    }

    /// <summary>
    /// When expanding, the right edge stays anchored and a 12 DIP margin is kept inside the area.
    /// With an area of 1920 by 1040 and the current frame's right edge at 1900 and top at 50, the
    /// result is x = 1180, y = 50, size 720 by 720.
    /// </summary>
    private void SetExpanded(bool on)
    {
        if (on == expanded) return;
        expanded = on;
        moving = true;
        var cur = Frame(main);
        Rect target;
        if (on)
        {
            normalFrame = cur;
            var area = WorkAreas().OrderByDescending(a => Overlap(a, cur)).First();
            double w = Math.Min(ExpandedSize.Width, area.Width - 24), h = Math.Min(ExpandedSize.Height, area.Height - 24);
            double x = Math.Min(Math.Max(cur.Right - w, area.Left + 12), area.Right - w - 12);
            double y = Math.Min(Math.Max(cur.Top, area.Top + 12), area.Bottom - h - 12);
            target = new Rect(x, y, w, h);
        }
        else
        {
            target = Clamp(normalFrame ?? StartFrame());
            normalFrame = null;
        }
        Apply(main, target);
        // moving is cleared only once the dispatcher reaches Loaded priority, after the size and
        // location events raised by Apply have queued.
        main.Dispatcher.InvokeAsync(() => moving = false, DispatcherPriority.Loaded);
    }

    private void Remember()
    {
        // Only the normal, visible frame is saved, never the enlarged setup frame.
        if (expanded || moving || !main.IsVisible) return;
        Settings.Set(FrameKey, Fmt(main.Left, main.Top, main.Width, main.Height));
    }

    /// <summary>
    /// Each call restarts a 400 ms timer, so the action runs once, 400 ms after the last of a burst
    /// of calls.
    /// </summary>
    private static Action Debounced(Action a)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        return () => { t.Stop(); t.Start(); };
    }

    /// <summary>
    /// Round-trip format with the invariant culture keeps the comma free as the separator and lets
    /// ParseNumbers read the exact values back.
    /// </summary>
    private static string Fmt(params double[] v) => string.Join(",", v.Select(d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Returns null when the part count is wrong or any part fails to parse or is NaN or infinite.
    /// Callers then fall back to default frames.
    /// </summary>
    private static double[]? ParseNumbers(string s, int count)
    {
        var parts = s.Split(',');
        if (parts.Length != count) return null;
        var numbers = new double[count];
        for (int i = 0; i < count; i++)
        {
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numbers[i])
                || double.IsNaN(numbers[i]) || double.IsInfinity(numbers[i])) return null;
        }
        return numbers;
    }

    /// <summary>
    /// Returns the cursor position in screen pixels, not DIPs.
    /// </summary>
    internal static (int X, int Y) MousePosition()
    {
        var p = System.Windows.Forms.Control.MousePosition;
        return (p.X, p.Y);
    }
}

internal sealed class RootView : Border
{
    private readonly SessionStore S;
    private readonly MainColumn main;
    private readonly SettingsView settings;
    private readonly SetupView setup;
    private readonly Grid host = new();
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Border toast;
    private readonly TextBlock toastText;
    private FrameworkElement? current;

    /// <summary>
    /// Holds all three views from the start and shows one at a time, so switching views does not
    /// rebuild them.
    /// </summary>
    public RootView(SessionStore store)
    {
        S = store;
        main = new MainColumn(store);
        settings = new SettingsView(store);
        setup = new SetupView(store);
        Background = Theme.Bg;
        toastText = Ui.Text("", 11.5, FontWeights.Medium, Theme.OnTeal, false, false);
        toast = new Border
        {
            Background = Theme.Teal,
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 40, 0, 0),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = toastText,
        };
        Child = host;
        tick.Tick += (_, _) => main.Tick();
        // Unsubscribing before subscribing prevents a double subscription when the view is loaded
        // again. Unloaded detaches it, so a RootView replaced on a theme change stops reacting.
        Loaded += (_, _) => { S.Changed -= Refresh; S.Changed += Refresh; tick.Start(); Refresh(); };
        Unloaded += (_, _) => { S.Changed -= Refresh; tick.Stop(); };
        Refresh();
    }

    /// <summary>
    /// Setup takes priority over settings, and settings over the main column.
    /// </summary>
    private void Refresh()
    {
        FrameworkElement view = main;
        if (S.AgentSetup) view = setup;
        else if (S.ShowSettings) view = settings;
        if (view != current)
        {
            // Children are swapped only when the view changes. The toast is added last so it draws
            // on top.
            host.Children.Clear();
            host.Children.Add(view);
            host.Children.Add(toast);
            current = view;
        }
        if (view == setup) setup.Refresh();
        else if (view == settings) settings.Refresh();
        else main.Refresh();
        toastText.Text = S.Toast;
        // An empty toast string hides the banner.
        toast.Visibility = S.Toast.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
