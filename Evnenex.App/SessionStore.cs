using System.Text.Json.Nodes;
using Evnenex.Core;

namespace Evnenex.App;

/// <summary>The one model the whole app reads. It talks to the platform shell only through
/// the injected delegates.</summary>
public sealed class SessionStore
{
    public event Action? Changed;
    private void Fire() => Changed?.Invoke();

    // Read-only to the views — writes go through the methods below.
    public Tab Tab { get; private set; }
    public bool AgentSetup { get; private set; }
    public Rec Rec { get; private set; }
    public bool Finished { get; private set; }

    public SessionInfo Info { get; }
    public string Account { get; private set; }
    /// <summary>How many agent cards the person has seen; brought current whenever the
    /// Agents tab is on screen.</summary>
    public int SeenCards { get; private set; }
    /// <summary>The email address saved for this session, or null when there is none.</summary>
    public string? EmailSaved { get; private set; }
    public bool HasSession { get; }
    /// <summary>
    /// An idle store (no session) always reports true, whatever was last assigned; the assigned
    /// value only matters once a session exists.
    /// </summary>
    public bool ShowSettings { get => showSettings || !HasSession; set { showSettings = value; Fire(); } }
    private bool showSettings;

    /// <summary>Set by the edit itself, so the sign-in deciding the value later can
    /// never overwrite what the user chose while the call was in flight.</summary>
    public bool EmailTouched;
    public string EmailMessage { get; private set; } = "";
    public bool EmailBusy { get; private set; }
    public List<TurnRow> Turns { get; private set; } = new();
    public List<AgentCard> Cards { get; private set; } = new();
    public SummaryModel Summary { get; private set; } = SummaryModel.Empty;
    public bool Saving { get; private set; }
    public Prefs Prefs { get; private set; } = new(false, true, true, true, false, false, "", "", null, null, false, false);
    public SetupInfo? Setup { get; private set; }
    public string SetupError { get; private set; } = "";
    public bool SetupLoading { get; private set; }
    public bool Designing { get; private set; }
    public bool Adding { get; private set; }
    public List<ConnServer> ConnectedTools { get; private set; } = new();
    public List<DisplayMeta> Displays { get; private set; } = new();
    public List<BusyAgent> Busy { get; private set; } = new();
    public bool Connected { get; private set; } = true;
    /// <summary>The site's word on the session (its `status` event): a state and a notice.</summary>
    public string StatusState { get; private set; } = "";
    public string StatusNotice { get; private set; } = "";
    public string Toast { get; private set; } = "";
    private int flashes;

    /// <summary>The Ziggy tab's conversation.</summary>
    public List<ChatEntry> Chat { get; private set; } = new();
    public string ChatError { get; private set; } = "";
    public bool ChatSending { get; private set; }
    public bool ChatTyping => ChatSending || chatServerBusy;
    public string ChatDraft = "";
    private bool chatServerBusy;
    private int chatGen;

    public AgentDraft Draft = new();
    public string Describe = "";

    /// <summary>The email field's backing string, written in place by the shell.</summary>
    public string EmailField = "";
    /// <summary>The agents that are members of this session.</summary>
    public List<SessionAgent> SessionAgents { get; private set; } = new();
    public bool IsBusy(string lensId)
        => Busy.Exists(b => b.Id == lensId);

    private List<JsonObject> rawAgents = new();
    private bool agentsKnown;
    private readonly Dictionary<string, int> seenRev = new();
    private readonly SessionModel model = new();
    private SseClient? client;
    private readonly Dictionary<string, DisplayModel> displayModels = new();
    private readonly IReadOnlyList<string>? origins;

    // Injected by the platform shell.
    public Action OnSignIn = () => { };
    public Action OnSignOut = () => { };
    public Action OnStart = () => { };
    public Action OnPause = () => { };
    public Action OnStop = () => { };
    public Action OnOpenBrowser = () => { };
    public Action OnOwned = () => { };
    public Action<Pref, bool> OnPref = (_, _) => { };
    public Action<MenuAction> OnMenuAction = _ => { };
    public Action OnMinimize = () => { };
    /// <summary>Shell: create the native window for one display and show it.</summary>
    public Action<string> OnOpenDisplay = _ => { };

    public SessionStore(SessionInfo info, string account, IReadOnlyList<string>? origins)
    {
        Info = info;
        Account = account;
        HasSession = true;
        this.origins = origins;
        Prefs = Prefs with { Account = account };
        if (!string.IsNullOrEmpty(account)) EmailField = account;
        // The initial address comes from ownership and account, with nothing touched or saved yet.
        EmailSaved = Keeping.DefaultEmail(info.Owned, account, false, null, false);
    }

    /// <summary>Idle: settings only, backed by a session nobody has started.</summary>
    public SessionStore(string idleSite, string account, IReadOnlyList<string>? origins)
    {
        Info = new SessionInfo { Address = new SessionAddress(new Uri(idleSite), idleSite, "", new Uri("wss://invalid/"), new Uri("wss://invalid/")), Started = DateTime.Now };
        Account = account;
        HasSession = false;
        Rec = Rec.Ended;
        this.origins = origins;
        Prefs = Prefs with { Account = account };
    }

    private Api Api => new(Info.Site, Info.Claim);

    public void SetAccount(string? account)
    {
        if (account == Account) return;
        Account = account;
        Prefs = Prefs with { Account = account };
        // The default is recomputed with the touched flag and the current saved value, so a
        // sign-in never overrides an edit.
        EmailSaved = Keeping.DefaultEmail(Info.Owned, Account, EmailTouched, EmailSaved, Finished);
        // The account fills the field only when it is empty, so typed text is kept.
        if (!string.IsNullOrEmpty(account) && EmailField.Length == 0) EmailField = account;
        Fire();
    }

    public void SetPrefs(Prefs p) { if (p == Prefs) return; Prefs = p; Fire(); }
    public void SetRecording(Rec r) { if (r == Rec) return; Rec = r; Fire(); }

    public void Set(Pref p, bool on)
    {
        // The keep switches are saved to the account first; the switch goes back to
        // where it was if that fails.
        if (p is Pref.KeepAudio or Pref.KeepVideo) { SetKeep(p, on); return; }
        Prefs = Prefs.With(p, on);
        OnPref(p, on);
        Fire();
    }

    // Async void: there is no caller to await.
    private async void SetKeep(Pref p, bool on)
    {
        var previous = Prefs;
        // The switch moves at once. OnPref runs only after the server accepts the change. On
        // failure, Flash's Fire repaints the reverted value.
        Prefs = Prefs.With(p, on);
        Fire();
        try
        {
            // This is account-level, so it is sent without the session claim that the Api property
            // would attach.
            await new Api(Info.Site, null).Call("PUT", "/api/me/recording", new JsonObject { [p == Pref.KeepAudio ? "audio" : "video"] = on });
            OnPref(p, on);
        }
        catch (ApiError e) { Prefs = previous; Flash(e.Message); }
    }

    public void Start()
    {
        // Handlers are attached before Start so the first events are not missed.
        client = new SseClient(new Uri(Info.Site + "/api/live/" + Info.Token + "/events"));
        client.Event += Take;
        client.Connection += up => { Connected = up; Fire(); };
        client.Start();
    }

    public void Close()
    {
        client?.Stop();
        client = null;
        // Bumping the generation ends any Ziggy polling loop.
        chatGen++;                                  // stops the Ziggy polling loop
    }

    /// <summary>One decoded message. Public so tests can drive the store exactly as the
    /// shell does, without a socket.</summary>
    public void Take(string ev, string data)
    {
        model.Apply(ev, data);
        Refresh();
        // The stream is restarted after the state is applied, so a resync starts from what was
        // already shown.
        if (model.NeedsResync) client?.Restart();
    }

    private void Refresh()
    {
        Turns = model.Turns;
        Cards = model.Cards;
        Summary = model.Summary;
        Finished = model.Finished;
        Busy = model.Busy;
        Displays = model.Displays;
        StatusState = model.StatusState;
        StatusNotice = model.StatusNotice;
        // Aliases are handed to display models as a JSON string, or "" when the snapshot has none.
        var aliases = model.Snapshot["aliases"]?.ToJsonString() ?? "";
        foreach (var meta in Displays)
            if (displayModels.TryGetValue(meta.Id, out var m))
            {
                m.SetAliases(aliases, model.Nm);
                m.Follow(meta);
            }
        SyncRemoved();
        // While the Agents tab is open, every new card counts as seen.
        if (Tab == Tab.Agents) SeenCards = Cards.Count;
        Fire();
    }

    public string BusyLine => SessionModel.BusyLine(Busy, AgentName);

    /// <summary>The name to show for an id: the session member first, then any display
    /// agent. Nulls when the id is gone, which is how the callers know to hide.</summary>
    public string? AgentName(string id)
        => SessionAgents.FirstOrDefault(a => a.Id == id)?.Name
        ?? Displays.FirstOrDefault(d => d.Id == id)?.Agent;

    /// <summary>Whether an id's page has content the person has not seen — the dot that
    /// says go and look.</summary>
    public bool Unread(string id)
        => (Displays.FirstOrDefault(d => d.Id == id)?.Rev ?? 0) > seenRev.GetValueOrDefault(id);

    /// <summary>The meta for the page with a given agent name, if one exists.</summary>
    public DisplayMeta? DisplayFor(string agent)
        => Displays.FirstOrDefault(d => d.Agent == agent);

    /// <summary>Remember the newest revision seen for a page. Fires so the tab dots clear.</summary>
    private void MarkSeen(string id, int rev)
    {
        // Only newer revisions are stored and fired. Repeated or older reports cause no redraw.
        if (rev <= seenRev.GetValueOrDefault(id)) return;
        seenRev[id] = rev;
        Fire();
    }

    public DisplayModel? DisplayModel(string id)
    {
        if (displayModels.TryGetValue(id, out var m)) return m;
        var meta = Displays.FirstOrDefault(d => d.Id == id);
        if (meta == null) return null;
        // Display models are created lazily on first request and cached per id. Ids missing from
        // Displays get null.
        m = new DisplayModel(meta, Info.Site, Info.Token, origins);
        m.OnSeen = rev => MarkSeen(id, rev);
        m.SetAliases(model.Snapshot["aliases"]?.ToJsonString() ?? "", model.Nm);
        displayModels[id] = m;
        // A new model gets its Removed state at once instead of waiting for the next refresh.
        SyncRemoved();
        return m;
    }

    public void OpenDisplay(string id) => OnOpenDisplay(id);

    /// <summary>Mark a page removed once its agent leaves the session, so it stops
    /// claiming the shared context. Only after a real membership list arrives —
    /// "unknown" must never be read as "removed everything".</summary>
    private void SyncRemoved()
    {
        foreach (var m in displayModels.Values)
        {
            // Until a membership list has arrived, nothing is marked removed.
            var removed = agentsKnown && !SessionAgents.Any(a => a.Name == m.Meta.Agent);
            if (m.Removed != removed) m.Removed = removed;
        }
    }

    public void Select(Tab t)
    {
        Tab = t;
        if (t == Tab.Agents) SeenCards = Cards.Count;    // looking is the reading
        // Leaving Ziggy bumps the generation, which stops the poll.
        if (t == Tab.Ziggy) RunChat(); else chatGen++;
        Fire();
    }

    private async void RunChat()
    {
        // Each loop captures its own generation. Bumping chatGen anywhere (leaving the tab, Close,
        // or selecting Ziggy again) makes any older loop exit at its next check, so at most one
        // loop keeps polling.
        var gen = ++chatGen;
        while (gen == chatGen)
        {
            // While a send is in flight the poll is skipped; the POST reply will replace the list.
            if (!ChatSending) await LoadChat();
            // Polling stops for good once the session is finished, until the tab is selected
            // again.
            if (gen != chatGen || Finished) return;
            await Task.Delay(TimeSpan.FromSeconds(15));     // low traffic, on demand
        }
    }

    private async Task LoadChat()
    {
        try
        {
            var r = await Api.Call("GET", "/api/runs/" + Info.Token + "/chat");
            // A send that started during this GET wins; its reply holds the newer list, so this
            // result is dropped.
            if (ChatSending) return;                      // our POST came back with the truth
            Chat = ChatEntry.ParseList(r?["items"]);
            chatServerBusy = Json.Bool(r?["busy"]);
            ChatError = "";
        }
        catch (ApiError e) { ChatError = e.Message; }
        Fire();
    }

    public async void SendChat(string text)
    {
        text = text.Trim();
        if (text.Length == 0 || ChatSending) return;
        // The earlier list is kept so a failed send can restore it. The optimistic entry below
        // goes into a new list, leaving this one unchanged.
        var before = Chat;
        ChatSending = true;
        ChatError = "";
        ChatDraft = "";
        Chat = new List<ChatEntry>(Chat) { new(DateTime.UtcNow.ToString("o"), "user", text, "app", Array.Empty<ChatSource>(), Array.Empty<ChatLink>()) };
        Fire();
        try
        {
            var r = await Api.Call("POST", "/api/runs/" + Info.Token + "/chat", new JsonObject { ["text"] = text }, 150);
            // If the reply carries no items array, the optimistic list stays as it is.
            if (r?["items"] is JsonArray items) Chat = ChatEntry.ParseList(items);
            chatServerBusy = false;
        }
        catch (ApiError e) { ChatError = e.Message; Chat = before; if (ChatDraft.Length == 0) ChatDraft = text; }
        ChatSending = false;
        Fire();
    }

    public async void Flash(string text)
    {
        var n = ++flashes;
        Toast = text;
        Fire();
        await Task.Delay(4000);
        // A newer Flash replaces Toast, even with the same text, so this timer leaves that message
        // alone for its own four seconds.
        if (n == flashes) { Toast = ""; Fire(); }
    }

    public void CopyLink()
        => Flash(Shell.CopyText(Info.Address.Page.AbsoluteUri) ? "Link copied" : "Could not copy the link.");

    /// <summary>Save this session's email address (empty = none).</summary>
    public async void SetEmail(string address)
    {
        var email = address.Trim();
        // This is set before the call, so even a failed save keeps the sign-in default from taking
        // over.
        EmailTouched = true;                               // a real edit — sticky thereafter
        EmailBusy = true;
        EmailMessage = "";
        Fire();
        try
        {
            await Api.Call("POST", "/api/live/" + Info.Token + "/notify",
                new JsonObject { ["email"] = email });
            // An empty address is stored as null, meaning no email.
            EmailSaved = email.Length == 0 ? null : email;
            if (email.Length == 0) EmailMessage = "No email will be sent for this session.";
        }
        catch (ApiError e) { EmailMessage = e.Message; }
        EmailBusy = false;
        Fire();
    }

    /// <summary>Open the field for editing a saved, non-blank email.</summary>
    public void ChangeEmail()
    {
        // The saved address is moved into the field for editing. Clearing EmailSaved reopens the
        // field.
        EmailField = EmailSaved ?? EmailField;
        EmailSaved = null;
        EmailTouched = true;                              // so the sign-in default won't later stage the account
        Fire();
    }

    private async void SetEmailQuietly(string email)       // the delivery default
    {
        try
        {
            await Api.Call("POST", "/api/live/" + Info.Token + "/notify", new JsonObject { ["email"] = email });
            // The default is shown only if the person has not edited in the meantime. Failures are
            // silent because this save was never requested.
            if (!EmailTouched) { EmailSaved = email; Fire(); }
        }
        catch (ApiError) { }
    }

    /// <summary>Bind this anonymous run to the signed-in account.</summary>
    public async void SaveToAccount()
    {
        // Binding requires a signed-in account and a claim. It is skipped if already owned or a
        // save is in flight.
        if (Account == null || Info.Claim == null || Info.Owned || Saving) return;
        Saving = true;
        Fire();
        try
        {
            await Api.Call("POST", "/api/live/" + Info.Token + "/save", new JsonObject());
            Info.Owned = true;
            // Api is rebuilt on every access, so every later call goes out without the claim.
            Info.Claim = null;
            OnOwned();
            Flash("Saved to your account");
            // The account becomes the delivery address only when nothing was saved or edited.
            if (!EmailTouched && EmailSaved == null && !string.IsNullOrEmpty(Account))
                SetEmailQuietly(Account!);
        }
        catch (ApiError e) { Flash(e.Message); }
        Saving = false;
        Fire();
    }

    public async void OpenSetup()
    {
        AgentSetup = true;
        SetupError = "";
        Draft = new AgentDraft();
        Describe = "";
        SetupLoading = true;
        Fire();
        try
        {
            var r = await Api.Call("GET", "/api/agents");
            if (r != null) Setup = new SetupInfo(r);
            // A failure to list connected tools still lets setup open, with an empty list. Other
            // failures set SetupError.
            try { r = await Api.Call("GET", "/api/me/connected"); ConnectedTools = ConnServer.Parse(r); }
            catch (ApiError) { ConnectedTools = new(); }
            // Session members are fetched only with write access. Otherwise membership stays
            // unknown and nothing is marked removed.
            if (Info.CanWrite)
            {
                r = await Api.Call("GET", "/api/runs/" + Info.Token + "/agents");
                SetAgents(Json.List(r?["agents"]));
            }
        }
        catch (ApiError e) { SetupError = e.Message; }
        SetupLoading = false;
        Fire();
    }

    private void SetAgents(List<JsonObject> list)
    {
        rawAgents = list;
        SessionAgents = list.Select(a =>
            new SessionAgent(Json.Str(a["id"]), Json.Str(a["name"]))).ToList();
        agentsKnown = true;
        SyncRemoved();
    }

    public void CloseSetup() { AgentSetup = false; SetupError = ""; Fire(); }

    /// <summary>
    /// The Ziggy member is not counted against the draft's limits. Before setup loads, an empty
    /// SetupInfo judges the draft.
    /// </summary>
    public string? DraftProblem => (Setup ?? new SetupInfo()).Problem(Draft, SessionAgents.Count(a => a.Id != "ziggy"));

    public void UseDraft(AgentDraft d) { Draft = d.Copy(); Fire(); }

    public async void DesignAgent()
    {
        var text = Describe.Trim();
        // Descriptions shorter than five characters after trimming are ignored, as are repeat
        // requests while one design call is running.
        if (text.Length < 5 || Designing) return;
        Designing = true;
        SetupError = "";
        Fire();
        try
        {
            var r = await Api.Call("POST", "/api/agents/design",
                new JsonObject { ["text"] = text }, 90);
            if (r?["agent"] is JsonObject a) Draft = new AgentDraft(a);
        }
        catch (ApiError e) { SetupError = e.Message; }
        Designing = false;
        Fire();
    }

    public void AddAgent()
    {
        var problem = DraftProblem;
        if (problem != null) { SetupError = problem; Fire(); return; }
        var list = new List<JsonObject>();
        // The nodes are deep-cloned because a System.Text.Json node can have only one parent, and
        // the stored nodes still belong to the earlier reply.
        foreach (var a in rawAgents)
            list.Add((JsonObject)a.DeepClone());
        list.Add(Draft.ToJson());
        // The full list is PUT, so the server replaces the whole membership.
        SaveAgents(list, "Added " + Draft.Name.Trim(), true);
    }

    public void RemoveAgent(string id)
    {
        var list = rawAgents.Where(a => Json.Str(a["id"]) != id).Select(a => (JsonObject)a.DeepClone()).ToList();
        SaveAgents(list, "Removed", false);
    }

    private async void SaveAgents(List<JsonObject> list, string done, bool leave)
    {
        // A second add or remove while one is in flight is dropped, not queued.
        if (Adding) return;
        Adding = true;
        SetupError = "";
        Fire();
        try
        {
            var r = await Api.Call("PUT", "/api/runs/" + Info.Token + "/agents",
                new JsonObject { ["agents"] = new JsonArray(list.Select(x => (JsonNode)x).ToArray()) });
            // The server's returned list becomes the membership, not the list that was sent.
            SetAgents(Json.List(r?["agents"]));
            if (leave)
            {
                Draft = new AgentDraft();
                Describe = "";
                AgentSetup = false;
                Tab = Tab.Agents;
                // Landing on Agents marks the current cards as seen, the same as Select does.
                SeenCards = Cards.Count;
            }
            Flash(done);
        }
        catch (ApiError e) { SetupError = e.Message; }
        Adding = false;
        Fire();
    }

    /// <summary>Fill the setup page with demo data, without touching a server.</summary>
    public void LoadDemo(SetupInfo setup, List<ConnServer> tools, List<SessionAgent> agents)
    {
        Setup = setup;
        ConnectedTools = tools;
        SessionAgents = agents;
        agentsKnown = true;
        SyncRemoved();
        Fire();
    }

    /// <summary>A setup-page state to leave open for review, without touching a server.</summary>
    public void LoadDemoSetupView(AgentDraft draft)
    {
        Draft = draft;
        Describe = "";
        AgentSetup = true;
        Fire();
    }
}
