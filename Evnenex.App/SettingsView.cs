using System.Windows;
using System.Windows.Controls;

namespace Evnenex.App;

/// <summary>The settings page: a session's, with Back to it, or the whole idle window while
/// there is no session, with Start recording.</summary>
internal sealed class SettingsView : ScrollViewer
{
    private readonly SessionStore S;
    private readonly Slot top = new(), body = new();

    public SettingsView(SessionStore store)
    {
        S = store;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        var stack = Ui.Stack(18, top, body);
        stack.Margin = new Thickness(16, 10, 16, 16);
        Content = stack;
        Refresh();
    }

    public void Refresh()
    {
        // Prefs is a record: every value the page shows is in it, beside HasSession.
        top.Set((S.HasSession, S.Prefs.Starting, S.Prefs.Note), Top);
        body.Set(S.Prefs, Body);
    }

    private static TextBlock Label(string t) => Ui.Text(t.ToUpperInvariant(), 11, FontWeights.Bold, Theme.Teal);

    private UIElement Top()
    {
        if (S.HasSession)
        {
            var back = new StackPanel { Orientation = Orientation.Horizontal };
            back.Children.Add(Ui.IconButton(Glyph.Back, "Back to the session", () => S.ShowSettings = false));
            var title = Ui.Text("Settings", 15, FontWeights.SemiBold);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(6, 0, 0, 0);
            back.Children.Add(title);
            return back;
        }
        var col = Ui.Stack(8, Ui.Text("evnenex", 17, FontWeights.SemiBold),
            Ui.Text("Records every side of a meeting — the call and the room — into a live session.", 12.5, fg: Theme.Secondary, wrap: true));
        var start = Ui.Btn(MainColumn.IconText(Glyph.Record, "Start recording", Theme.OnTeal, 12.5), () => S.OnStart(),
            bg: Theme.Teal, pad: new Thickness(14, 6, 14, 6));
        start.HorizontalAlignment = HorizontalAlignment.Left;
        start.IsEnabled = !S.Prefs.Starting;
        Ui.Add(col, start, 14);
        if (S.Prefs.Starting) col.Children.Add(MainColumn.Working("Starting a session…", Theme.Teal));
        if (S.Prefs.Note is { Length: > 0 } note) col.Children.Add(MainColumn.IconText(Glyph.Warning, note, Theme.Orange, wrap: true));
        return col;
    }

    private UIElement Body()
    {
        var p = S.Prefs;
        var col = new StackPanel();

        Ui.Add(col, Label("Account"), 0);
        var account = new DockPanel();
        if (p.Account == null)
        {
            var signIn = Ui.Pill("Sign in", () => S.OnSignIn(), primary: true);
            DockPanel.SetDock(signIn, Dock.Right);
            account.Children.Add(signIn);
            account.Children.Add(MainColumn.IconText(Glyph.Lock, "Sign in to keep sessions in your account.", Theme.Secondary));
        }
        else
        {
            var signOut = Ui.Pill("Sign out", () => S.OnSignOut());
            DockPanel.SetDock(signOut, Dock.Right);
            account.Children.Add(signOut);
            var who = MainColumn.IconText(Glyph.Person, p.Account.Length == 0 ? "Connected to your browser's sessions" : "Signed in as " + p.Account, Theme.Text);
            who.VerticalAlignment = VerticalAlignment.Center;
            account.Children.Add(who);
        }
        Ui.Add(col, account, 8);

        Ui.Add(col, Label("Recording"), 20);
        void Switch(string text, bool on, Pref pref) => Ui.Add(col, Ui.Check(Ui.Text(text, 12.5, wrap: true), on, v => S.Set(pref, v)), 10);
        Switch("Open at login", p.Login, Pref.Login);
        Switch("Record calls automatically (3 s to cancel)", p.AutoRecord, Pref.AutoRecord);
        Switch("Show the session window when recording starts", p.ShowWindow, Pref.ShowWindow);
        Switch("Capture key screens", p.KeyScreens, Pref.KeyScreens);
        if (p.Account != null)
        {
            Ui.Add(col, MainColumn.IconText(Glyph.Cloud, "Kept in your account", Theme.Secondary, 11.5), 16);
            Switch("Keep audio", p.KeepAudio, Pref.KeepAudio);
            Switch("Keep video", p.KeepVideo, Pref.KeepVideo);
        }

        Ui.Add(col, Label("evnenex"), 20);
        Ui.Add(col, Ui.Text($"Site: {p.Site}", 12, fg: Theme.Secondary, selectable: true), 8);
        Ui.Add(col, Ui.Text($"Version {p.Version}", 12, fg: Theme.Secondary, selectable: true), 2);
        var actions = new WrapPanel();
        foreach (var (glyph, text, action) in new[] { (Glyph.Globe, "Open the site", MenuAction.OpenSite), (Glyph.Down, "Get the latest version", MenuAction.Latest) })
        {
            var b = Ui.Btn(MainColumn.IconText(glyph, text, Theme.Text), () => S.OnMenuAction(action), border: Theme.InputBorder);
            b.Margin = new Thickness(0, 0, 6, 6);
            actions.Children.Add(b);
        }
        actions.Children.Add(Ui.Pill("About", () => S.OnMenuAction(MenuAction.About)));
        Ui.Add(col, actions, 10);
        return col;
    }
}
