/*
 * Builds the footer for a session out of two rows: one that says where the session is kept and
 * offers actions for it, and one that sets or turns off an emailed copy of the notes. The
 * constructor adds both rows and calls Refresh once. Refresh hands each row the store values it
 * reads, as a tuple, along with the method that builds it. The row builders read only the store,
 * and their buttons call back into it rather than changing the view themselves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evnenex.Core;

namespace Evnenex.App;

/// <summary>The place the session lands.</summary>
internal sealed class FooterView : StackPanel
{
    /// <summary>
    /// Holds the store given to the constructor; every text, flag and button action here reads from
    /// it.
    /// </summary>
    private readonly SessionStore S;
    /// <summary>
    /// The save-status row and the email row, in that order in the panel.
    /// </summary>
    private readonly Slot keep = new(), email = new();

    public FooterView(SessionStore store)
    {
        S = store;
        Margin = new Thickness(12, 8, 12, 8);
        Children.Add(keep);
        Children.Add(email);
        Refresh();
    }

    public void Refresh()
    {
        // The tuples list exactly the store values that Keep and EmailRow branch on.
        keep.Set((S.Info.Owned, S.Info.Claim == null, S.Account, S.Saving), Keep);
        email.Set((S.Info.CanWrite, S.EmailSaved, S.EmailBusy, S.EmailMessage), EmailRow);
    }

    /// <summary>
    /// Checked in order, so ownership wins over everything. For example, not owned, Claim set,
    /// Saving false and Account "a@b" gives "Signed in".
    /// </summary>
    private string Headline() =>
        S.Info.Owned ? "Saved to your account" :
        S.Info.Claim == null ? "On the page that started it" :
        S.Saving ? "Saving to your account…" :
        (S.Account == null ? "Save this session" : "Signed in");

    /// The account when there is one (it is what the person should check they
    /// are writing under), otherwise what the owner can do about it.
    private string? Subline()
    {
        // An owned session with a null or empty account gives null, so Keep shows no second line.
        if (S.Info.Owned) return string.IsNullOrEmpty(S.Account) ? null : S.Account;
        if (S.Info.Claim == null) return "Open it in the browser to manage it.";
        // An account that is empty but not null is still signed in, and is shown as "your
        // sessions" instead of a blank name.
        return S.Account != null ? $"Saving this session to {(S.Account.Length == 0 ? "your sessions" : S.Account)}."
                                 : "Sign in to keep it, or email yourself the notes.";
    }

    private UIElement Keep()
    {
        // Three columns: the icon and the actions take their natural width, and the text takes the
        // rest so that it is the part trimmed with an ellipsis.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = Ui.Icon(S.Info.Owned ? Glyph.Cloud : Glyph.Save, 12, S.Info.Owned ? Theme.Teal : Theme.Secondary);
        mark.Margin = new Thickness(0, 0, 6, 0);
        g.Children.Add(mark);

        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Ui.Text(Headline(), 11.5, FontWeights.SemiBold));
        if (Subline() is { } sub)
        {
            var subText = Ui.Text(sub, 10.5, fg: Theme.Secondary);
            subText.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(subText);
        }
        Grid.SetColumn(body, 1);
        g.Children.Add(body);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        // Copy link is always offered. The second button depends on the state.
        actions.Children.Add(Ui.Pill("Copy link", () => S.CopyLink()));
        // Browser when the session is owned or has no claim, Sign in when it can be claimed and no
        // one is signed in. Signed in while still claiming gets no second button.
        if (S.Info.Owned || S.Info.Claim == null)
        {
            var open = Ui.Pill("Open in browser", () => S.OnOpenBrowser());
            open.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(open);
        }
        else if (S.Account == null)
        {
            var signIn = Ui.Pill("Sign in", () => S.OnSignIn(), primary: true);
            signIn.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(signIn);
        }
        Grid.SetColumn(actions, 2);
        g.Children.Add(actions);

        return g;
    }

    /// Email is an address, not an account: it does not need the person to be
    /// signed in, and the notes are the same notes either way.
    private UIElement? EmailRow()
    {
        // With no write access the row builds nothing at all.
        if (!S.Info.CanWrite) return null;
        var col = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };

        // A saved address shows that address with Change and Turn off. Otherwise an input box is
        // shown for entering one.
        if (S.EmailSaved is { } set)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var mark = Ui.Icon(Glyph.Mail, 11, Theme.Teal);
            mark.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(mark);
            var t = Ui.Text("Notes will be emailed to " + set, 11.5);
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(t, 1);
            row.Children.Add(t);
            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(Ui.Btn(Ui.Text("Change", 11.5, fg: Theme.Teal), () => S.ChangeEmail(),
                pad: new Thickness(6, 2, 6, 2)));
            // Turning off sets the address to an empty string. Only this button is disabled while
            // busy, and Change stays clickable.
            var off = Ui.Btn(Ui.Text("Turn off", 11.5, fg: Theme.Teal), () => S.SetEmail(""),
                pad: new Thickness(6, 2, 6, 2));
            off.IsEnabled = !S.EmailBusy;
            btns.Children.Add(off);
            Grid.SetColumn(btns, 2);
            row.Children.Add(btns);
            col.Children.Add(row);
        }
        else
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = Ui.Input(out var tb, "Email me the notes when it ends");
            // Starts from the last text typed, which TextChanged writes back to the store, so a
            // rebuilt row keeps the typing.
            tb.Text = S.EmailField;
            row.Children.Add(box);

            // Enter goes straight to Set without passing through the button's enabled state, so
            // the busy state and plausibility are checked again here.
            void Set() { if (!S.EmailBusy && Keeping.Plausible(tb.Text)) S.SetEmail(tb.Text); }
            var setButton = Ui.Pill("Set", Set);
            // Declared after setButton because it captures it. It reruns on every keystroke and
            // once at the end for the first state.
            void Gate() => setButton.IsEnabled = !S.EmailBusy && Keeping.Plausible(tb.Text);
            setButton.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(setButton, 1);
            tb.TextChanged += (_, _) => { S.EmailField = tb.Text; Gate(); };
            tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) Set(); };
            Gate();
            row.Children.Add(setButton);
            col.Children.Add(row);
        }

        // Any email message is shown in red under the row and can be selected, so it can be
        // copied.
        if (S.EmailMessage.Length > 0)
        {
            var message = Ui.Text(S.EmailMessage, 10.5, fg: Theme.Red, selectable: true);
            message.Margin = new Thickness(0, 3, 0, 0);
            col.Children.Add(message);
        }
        return col;
    }
}
