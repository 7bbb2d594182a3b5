using System.Windows;
using System.Windows.Controls;

namespace Evnenex.App;

/// <summary>The agent setup page: a header with Back, then the SetupForm once the session's
/// setup has loaded. The form reads the setup once, so a new setup makes a new form.</summary>
internal sealed class SetupView : DockPanel
{
    private readonly SessionStore S;
    private readonly Border body = new();
    private readonly FrameworkElement loading;
    private SetupForm? form;
    private Evnenex.Core.SetupInfo? formSetup;

    public SetupView(SessionStore store)
    {
        S = store;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 8, 8, 4) };
        header.Children.Add(Ui.IconButton(Glyph.Back, "Back to the session", () => S.CloseSetup()));
        var title = Ui.Text("Add an agent to this session", 15, FontWeights.SemiBold);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(6, 0, 0, 0);
        header.Children.Add(title);
        SetDock(header, Dock.Top);
        Children.Add(header);
        var divider = Ui.Divider();
        SetDock(divider, Dock.Top);
        Children.Add(divider);
        Children.Add(body);
        loading = MainColumn.Working("Loading…", Theme.Teal);
        loading.Margin = new Thickness(16);
        Refresh();
    }

    public void Refresh()
    {
        if (S.SetupLoading)
        {
            body.Child = loading;
            return;
        }
        if (form == null || formSetup != S.Setup)
        {
            formSetup = S.Setup;
            form = new SetupForm(S);
        }
        body.Child = form;
        form.Refresh();
    }
}
