/*
 * Builds a scrolling panel for setting up an agent and adding it to the current session, with
 * sections for agents already present, ready-made starters, a plain-words description, the draft's
 * fields, tools and an error line above a fixed footer. The constructor only stacks empty section
 * slots and the footer; Refresh fills each slot by giving it a key made from the store values its
 * builder reads, together with that builder. Every edit writes straight into the store's draft or
 * description rather than into form state, and any edit that can change whether the draft is
 * acceptable calls UpdateAdd, which enables or disables the footer's add button and sets its
 * tooltip.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Evnenex.App;

sealed class SetupForm : ScrollViewer
{
    /// <summary>
    /// The store holds the account, draft, session agents and busy flags that every section reads
    /// and every handler writes.
    /// </summary>
    readonly SessionStore S;
    readonly Evnenex.Core.SetupInfo setup;
    /// <summary>
    /// One slot per section, in the order they are stacked; the error slot sits just above the
    /// footer.
    /// </summary>
    readonly Slot inSession = new(), starters = new(), describe = new(), fields = new(), tools = new(), error = new();
    /// <summary>
    /// Assigned by Footer while the constructor runs; UpdateAdd returns early while it is still
    /// null.
    /// </summary>
    Button? addButton;

    public SetupForm(SessionStore store)
    {
        S = store;
        // Without setup info from the store, a default SetupInfo is used, so the builders always
        // have an object to read limits and lists from.
        setup = store.Setup ?? new Evnenex.Core.SetupInfo();
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        var stack = Ui.Stack(16, new UIElement[] { inSession, starters, describe, fields, tools, error, Footer() });
        stack.Margin = new Thickness(16);
        Content = stack;
    }

    public void Refresh()
    {
        // The key joins each agent's id and name, such as "a1/Skeptic|ziggy/Ziggy", and pairs it
        // with S.Adding, so either a change in the list or the adding flag gives a different key.
        inSession.Set((string.Join("|", S.SessionAgents.Select(a => a.Id + "/" + a.Name)), S.Adding), InSession);
        starters.Set(S.Account == null, Starters);
        // Each key includes whether the account is null because the builders take a different
        // branch when signed out.
        describe.Set((S.Account == null, S.Designing, S.Draft), Describe);
        fields.Set(S.Draft, Fields);
        tools.Set((S.Draft, S.Account == null, S.ConnectedTools), Tools);
        // An empty error text yields no element, so the section takes no room.
        error.Set(S.SetupError, () => S.SetupError.Length > 0 ? Ui.Text(S.SetupError, 13, null, Theme.Red, wrap: true) : null);
        // The add button lives in the footer, outside every slot, so it is brought up to date here
        // directly.
        UpdateAdd();
    }

    static TextBlock Label(string t) => Ui.Text(t, 11.5, FontWeights.SemiBold, Theme.Secondary);

    static void Add(StackPanel col, UIElement e) => Ui.Add(col, e, 6);

    // The agents already speaking in this session.
    UIElement? InSession()
    {
        if (S.SessionAgents.Count == 0) return null;
        var box = new StackPanel();
        // The count leaves out the agent with id "ziggy", which is noted separately; three agents
        // including it, with PerSession 4, read "(2 of 4, plus Ziggy)".
        box.Children.Add(Label($"In this session ({S.SessionAgents.Count(a => a.Id != "ziggy")} of {setup.PerSession}{(S.SessionAgents.Any(a => a.Id == "ziggy") ? ", plus Ziggy" : "")})"));
        foreach (var a in S.SessionAgents)
        {
            // The remove closure captures this id, so each row's button removes the agent of its
            // own row.
            var id = a.Id;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = Ui.Icon(Glyph.Person, 13, Theme.Teal);
            icon.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(icon);
            var name = Ui.Text(a.Name, 13);
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var remove = Ui.Btn(Ui.Icon(Glyph.Close, 10, Theme.Secondary), () => S.RemoveAgent(id),
                pad: new Thickness(6, 4, 6, 4), tip: "Remove from this session");
            // Removing is blocked while an add is under way; S.Adding is part of this section's
            // key in Refresh.
            remove.IsEnabled = !S.Adding;
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            box.Children.Add(new Border
            {
                Background = Theme.Fade(Theme.Secondary, 0.10),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 4, 6, 4),
                Margin = new Thickness(0, 6, 0, 0),
                Child = row,
            });
        }
        return box;
    }

    UIElement? Starters()
    {
        var box = new StackPanel();
        box.Children.Add(Label("Start from"));
        var wrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Starters come first, then library drafts marked with a star; clicking either kind hands
        // that draft to S.UseDraft.
        var options = setup.Starters.Select(d => (d.Name, d))
            .Concat(setup.Library.Select(d => ("★ " + d.Name, d))).ToList();
        foreach (var (name, draft) in options)
        {
            var chip = Ui.Btn(Ui.Text(name, 12, null, Theme.Teal), () => S.UseDraft(draft),
                border: Theme.Fade(Theme.Teal, 0.6), pad: new Thickness(9, 4, 9, 4));
            chip.Margin = new Thickness(0, 0, 6, 6);
            wrap.Children.Add(chip);
        }
        box.Children.Add(wrap);
        // With no options the label and an empty wrap panel still show, followed by this note.
        if (options.Count == 0) box.Children.Add(Ui.Text("No ready-made agents offered.", 11.5, null, Theme.Secondary));
        if (S.Account == null) box.Children.Add(Ui.Text("Sign in to keep your own agents here.", 11.5, null, Theme.Secondary));
        return box;
    }

    UIElement Describe()
    {
        var box = new StackPanel();
        box.Children.Add(Label("Or describe it in a few words"));
        // When signed out, only a sign-in prompt is shown and no description input is built.
        if (S.Account == null)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var go = Ui.Pill("Sign in", () => S.OnSignIn());
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            row.Children.Add(Ui.Text("Describing an agent in plain words needs you to be signed in.", 11.5, null, Theme.Secondary, wrap: true));
            box.Children.Add(row);
            return box;
        }
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var descBox = Ui.Input(out var desc, "e.g. push back when someone gives a number without a source");
        // Set before TextChanged is attached, so loading the saved text does not call Sync while
        // designButton is still null.
        desc.Text = S.Describe;
        grid.Children.Add(descBox);
        // Declared first so the local Sync can refer to it; Sync runs only after designButton is
        // assigned.
        Button designButton = null!;
        // Enabled only when no design is running and the trimmed text has at least 5 characters; "
        // abc  " trims to 3 and keeps the button disabled.
        void Sync() => designButton.IsEnabled = !S.Designing && desc.Text.Trim().Length >= 5;
        // The caption is chosen once per build; S.Designing is part of this section's key, so the
        // caption follows it on the next Refresh.
        designButton = Ui.Pill(S.Designing ? "Working…" : "Set it up", () => S.DesignAgent(), size: 12);
        designButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(designButton, 1);
        grid.Children.Add(designButton);
        desc.TextChanged += (_, _) => { S.Describe = desc.Text; Sync(); };
        // Enter calls S.DesignAgent directly rather than through the button.
        desc.KeyDown += (_, e) => { if (e.Key == Key.Enter) S.DesignAgent(); };
        // Needed once here because the saved text was loaded before the TextChanged handler
        // existed.
        Sync();
        box.Children.Add(grid);
        return box;
    }

    UIElement Fields()
    {
        var col = new StackPanel();
        void Field(UIElement e) => Ui.Add(col, e, 10);

        var name = new StackPanel();
        name.Children.Add(Label("Name"));
        var nameBox = Ui.Input(out var nameTb, "e.g. Skeptic");
        // The setup's name limit caps typing in the box itself.
        nameTb.MaxLength = setup.NameMax;
        nameTb.Text = S.Draft.Name;
        // Each keystroke writes the name into the draft and re-checks the add button.
        nameTb.TextChanged += (_, _) => { S.Draft.Name = nameTb.Text; UpdateAdd(); };
        nameBox.Margin = new Thickness(0, 3, 0, 0);
        name.Children.Add(nameBox);
        var nameNote = Ui.Text("Anyone in the meeting can speak to it by this name.", 10.5, null, Theme.Secondary);
        nameNote.Margin = new Thickness(0, 3, 0, 0);
        name.Children.Add(nameNote);
        Field(name);

        var doStack = new StackPanel();
        var counter = Ui.Text("", 10.5, null, Theme.Secondary);
        var doHead = new DockPanel();
        DockPanel.SetDock(counter, Dock.Right);
        doHead.Children.Add(counter);
        doHead.Children.Add(Label("What it does"));
        doStack.Children.Add(doHead);
        var doBox = Ui.Input(out var doTb, "", multiline: true);
        doTb.MaxLength = setup.InstructionsMax;
        doTb.Text = S.Draft.Instructions;
        // Shows the current length against the limit, e.g. 42 characters with a limit of 500 reads
        // "42 / 500".
        void CounterText() => counter.Text = $"{doTb.Text.Length} / {setup.InstructionsMax}";
        CounterText();
        doTb.TextChanged += (_, _) => { S.Draft.Instructions = doTb.Text; CounterText(); UpdateAdd(); };
        doBox.Margin = new Thickness(0, 3, 0, 0);
        doStack.Children.Add(doBox);
        Field(doStack);

        var halves = new Grid();
        halves.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        halves.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        // Three columns: the pace picker, a 14-pixel gap, and the model picker given 1.4 times the
        // pace column's share.
        halves.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });

        var pace = new StackPanel();
        pace.Children.Add(Label("How often it speaks"));
        var options = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        var paceButtons = new System.Collections.Generic.List<(string Value, Button Button)>();
        // Each pair is the value stored in Draft.Pace and the caption shown on the pill.
        foreach (var (value, label) in new[] { ("often", "Often"), ("normal", "Now and then"), ("rarely", "Rarely") })
        {
            var b = Ui.Pill(label, () => { S.Draft.Pace = value; SyncPace(); }, size: 12);
            b.Margin = new Thickness(0, 0, 4, 0);
            paceButtons.Add((value, b));
            options.Children.Add(b);
        }
        // Highlights only the pill whose value equals Draft.Pace; a pace matching none of the
        // three leaves all pills plain.
        void SyncPace()
        {
            foreach (var (value, b) in paceButtons)
            {
                var on = S.Draft.Pace == value;
                b.Background = on ? Theme.Teal : Brushes.Transparent;
                // The text colour is changed only when the pill's content is a TextBlock.
                if (b.Content is TextBlock t) t.Foreground = on ? Theme.OnTeal : Theme.Text;
            }
        }
        SyncPace();
        pace.Children.Add(options);
        halves.Children.Add(pace);

        var modelBox = new StackPanel();
        modelBox.Children.Add(Label("Model"));
        // The first entry, with an empty value, stands for the automatic model; provider headers
        // also carry empty values but are flagged as headers.
        var catalogue = new System.Collections.Generic.List<(string Value, string Label, bool Header)> { ("", "Automatic (the site’s choice)", false) };
        foreach (var group in setup.Models)
        {
            catalogue.Add(("", group.Provider, true));
            // A model's Spec is the value written to Draft.Model when that entry is chosen.
            foreach (var m in group.Models) catalogue.Add((m.Spec, $"{group.Provider} › {m.Name} — {m.Note}", false));
        }
        var model = Ui.Dropdown(catalogue, () => S.Draft.Model, v => S.Draft.Model = v);
        model.Margin = new Thickness(0, 3, 0, 0);
        modelBox.Children.Add(model);
        Grid.SetColumn(modelBox, 2);
        halves.Children.Add(modelBox);
        Field(halves);

        Field(Ui.Check(Ui.Text("May look things up on the web", 12.5), S.Draft.Web, v => S.Draft.Web = v));
        return col;
    }

    UIElement Tools()
    {
        var col = new StackPanel();
        col.Children.Add(Label("Tools it can use (from your Connected tools)"));
        if (S.Account == null)
            Add(col, Ui.Text("Sign in to use the tools you connected to your account.", 11.5, null, Theme.Secondary, wrap: true));
        else if (S.ConnectedTools.Count == 0)
            Add(col, Ui.Text("No connected tools yet. Connect them on your account page, under Connected tools.", 11.5, null, Theme.Secondary, wrap: true));
        else
        {
            // One collapsible picker per connected server, followed by a note giving the per-agent
            // server and tool limits.
            foreach (var s in S.ConnectedTools) Add(col, ServerPicker(s));
            Add(col, Ui.Text($"Anyone in the meeting can ask it to use these. Up to {setup.McpServers} servers and {setup.McpTools} tools per agent. Each card says what was done.", 10.5, null, Theme.Secondary, wrap: true));
        }
        return col;
    }

    // One connected tool server, shown as a header with its tools indented under it.
    UIElement ServerPicker(Evnenex.Core.ConnServer server)
    {
        // Counts the tools picked for this server in the draft, or 0 when the server has no entry;
        // it is recomputed on each call, so it follows later picks.
        int Chosen() => S.Draft.Connected.FirstOrDefault(c => c.Server == server.Id)?.Tools.Count ?? 0;
        // A server starts expanded only when at least one of its tools is already chosen.
        var open = Chosen() > 0;
        var chevron = Ui.Icon(open ? Glyph.ChevronDown : Glyph.ChevronRight, 9, Theme.Secondary);
        chevron.Margin = new Thickness(0, 0, 8, 0);
        var chosen = Ui.Text("", 10.5, null, Theme.Teal);
        chosen.VerticalAlignment = VerticalAlignment.Center;
        void SyncChosen() => chosen.Text = Chosen() > 0 ? $"{Chosen()} chosen" : "";
        SyncChosen();

        var head = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Left);
        head.Children.Add(chevron);
        DockPanel.SetDock(chosen, Dock.Right);
        head.Children.Add(chosen);
        var nameCol = new StackPanel { Orientation = Orientation.Horizontal };
        nameCol.Children.Add(Ui.Text(server.Name, 13));
        // A server with status "reauth" gets an orange hint to sign in again.
        if (server.Status == "reauth")
        {
            var gone = Ui.Text("sign in again on the account page", 10.5, null, Theme.Orange);
            gone.Margin = new Thickness(8, 0, 0, 0);
            gone.VerticalAlignment = VerticalAlignment.Center;
            nameCol.Children.Add(gone);
        }
        head.Children.Add(nameCol);

        var list = new StackPanel { Margin = new Thickness(18, 4, 0, 2), Visibility = open ? Visibility.Visible : Visibility.Collapsed };
        foreach (var tool in server.Tools)
        {
            var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text };
            note.Inlines.Add(new Run(tool.Name) { FontSize = 11.5, FontWeight = FontWeights.SemiBold });
            note.Inlines.Add(new Run(tool.ReadOnly ? "  read-only" : "  may change things") { FontSize = 10.5, Foreground = tool.ReadOnly ? Theme.Secondary : Theme.Orange });
            // The description is cut to its first 110 characters so long details do not swamp the
            // list.
            if (tool.Detail.Length > 0) note.Inlines.Add(new Run(" — " + (tool.Detail.Length > 110 ? tool.Detail[..110] : tool.Detail)) { FontSize = 10.5, Foreground = Theme.Secondary });
            // Ticking a tool updates the draft's picks, the "chosen" count in the header and the
            // add button.
            var check = Ui.Check(note, S.Draft.Picked(server.Id, tool.Name), on => { S.Draft.Pick(server.Id, tool.Name, on); SyncChosen(); UpdateAdd(); });
            check.Margin = new Thickness(0, 3, 0, 0);
            list.Children.Add(check);
        }

        // The button is given an empty action; expanding and collapsing is done by the Click
        // handler below, which flips open and updates the list and chevron together.
        var toggle = Ui.Btn(head, () => { }, pad: new Thickness(2, 3, 2, 3), radius: 4);
        toggle.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        toggle.Click += (_, _) =>
        {
            open = !open;
            list.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = open ? Glyph.ChevronDown : Glyph.ChevronRight;
        };
        var panel = new StackPanel();
        panel.Children.Add(toggle);
        panel.Children.Add(list);
        return panel;
    }

    UIElement Footer()
    {
        var dock = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        actions.Children.Add(Ui.Pill("Cancel", () => S.CloseSetup(), size: 12));
        addButton = Ui.Pill("Add to this session", () => S.AddAgent(), primary: true, size: 12);
        addButton.Margin = new Thickness(8, 0, 0, 0);
        // The tooltip still shows while the button is disabled, so the reason it cannot be pressed
        // stays readable.
        ToolTipService.SetShowOnDisabled(addButton, true);
        actions.Children.Add(addButton);
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);
        dock.Children.Add(Ui.Text("Pasted tool servers (with a token) are set up on the website.", 11.5, null, Theme.Secondary, wrap: true));
        return dock;
    }

    void UpdateAdd()
    {
        if (addButton == null) return;
        // DraftProblem gives a reason text, or null when the draft can be added.
        var why = S.DraftProblem;
        Ui.SetPillText(addButton, S.Adding ? "Adding…" : "Add to this session");
        // Adding is allowed only when no add is running and there is no problem; the tooltip then
        // shows the reason, or the default text when there is none.
        addButton.IsEnabled = !S.Adding && why == null;
        addButton.ToolTip = why ?? "Starts working on the conversation from now on";
    }
}
