/*
 * Folds server-sent event frames into a JSON snapshot plus two turn tables, and rebuilds every
 * display model from them on each property read, with no caching. Apply switches on the event
 * name: message frames replace the snapshot, patch frames edit it only when their sequence number
 * follows the last one applied, turn and partial frames update the turn tables, and status frames
 * set two strings. Patches need an earlier sync frame to set the starting sequence; until then,
 * and after any gap, NeedsResync is raised and patches are dropped until a full snapshot arrives.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evnenex.Core;

/// The current state snapshot plus the turn ledger. It is driven by SSE frames: a
/// `message` snapshot carries the state, `turn` appends a turn, and `sync` / `patch`
/// advance the patch sequence. It rebuilds the render-ready models (turns list, agent
/// cards, summary), so the screens only bind to it.
public sealed class SessionModel {
    public JsonObject Snapshot { get; private set; } = new();
    public bool Finished { get; private set; }
    public bool NeedsResync { get; private set; }
    /// <summary>
    /// -1 means no sequence is known yet, which makes every patch raise NeedsResync instead of
    /// applying.
    /// </summary>
    private int patchSeq = -1;
    /// <summary>
    /// Keyed by turn id, so a later row with the same id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<int, TurnRow> turnMap = new();
    /// <summary>
    /// Live rows keyed by the partial id string, kept until a done frame or the finished snapshot
    /// removes them.
    /// </summary>
    private readonly Dictionary<string, TurnRow> partials = new();

    /// The alias table from the snapshot, string values only. Names are restored through `Alias.Text`.
    public Dictionary<string, string> Aliases
    {
        get
        {
            // A missing or non-object aliases entry gives an empty table. The table is rebuilt on
            // every read, so loops should read it once.
            JsonObject? p = Snapshot["aliases"] as JsonObject ?? new JsonObject();
            // Entries whose value is not a JSON string, such as numbers or objects, are dropped.
            return p.Where(kv => kv.Value is JsonValue v && v.TryGetValue(out string? _))
                    .ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<string>());
        }
    }

    /// <summary>
    /// Headings for section ids that carry no title of their own; several ids share one heading.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["summary"] = "Summary", ["next"] = "Next steps", ["next_steps"] = "Next steps",
        ["actions"] = "Next steps", ["decisions"] = "Decided", ["topics"] = "Key points by topic",
        ["questions"] = "Open questions", ["open"] = "Open questions", ["checkable"] = "Checkable claims",
        ["followups"] = "Follow-ups and logistics", ["facts"] = "Facts and figures",
        ["risks"] = "Concerns and risks", ["positions"] = "Positions by speaker",
        ["exchanges"] = "Agreements and disagreements", ["qa"] = "Questions and answers",
        ["examples"] = "Figures and examples"
    };

    /// <summary>
    /// Fixed display order of point kinds in the fallback summary; kinds not listed follow
    /// alphabetically.
    /// </summary>
    private static readonly string[] KindOrder =
        { "decision", "commitment", "request", "question", "proposal", "concern", "observation", "opinion", "answer" };

    public string Nm(string? s) => Alias.Text(s, Aliases);

    /// Fold one SSE frame into the model. `data` is the JSON after `data:`.
    public void Apply(string ev, string? data)
    {
        switch (ev)
        {
            case "message":
            // An unnamed event is handled like a message snapshot.
            case "":
                if (Json.Obj(data) is not { } snap) return;
                // A finished snapshot keeps the previous state as the displayed state and only
                // marks the end and drops live partials.
                if (Json.Bool(snap["finished"]))
                {
                    Finished = true;
                    partials.Clear();
                    return;
                }
                (Snapshot, NeedsResync) = (snap, false);
                AbsorbTurns();
                break;
            case "sync":
                // A sync frame with no readable patchSeq resets to -1, which blocks patches again.
                patchSeq = Json.Int(Json.Obj(data)?["patchSeq"]) ?? -1;
                break;
            case "patch":
                if (Json.Obj(data) is not { } patch || Json.Int(patch["patchSeq"]) is not { } seq) return;
                // Example with patchSeq 5: seq 6 applies, seq 5 or lower is dropped silently as a
                // repeat, and seq 8 raises NeedsResync.
                if (patchSeq < 0 || seq != patchSeq + 1)
                {
                    if (seq > patchSeq + 1 || patchSeq < 0) NeedsResync = true; // gap → wait for resync
                    return;
                }
                // Keys are top-level snapshot keys; a null value deletes the key. Nodes are cloned
                // because a JSON node can have only one parent.
                if (patch["set"] is JsonObject set)
                    foreach (var (path, node) in set.ToList())
                    {
                        if (node is null) Snapshot.Remove(path);
                        else Snapshot[path] = node.DeepClone();
                    }
                if (patch["append"] is JsonObject app)
                    foreach (var (path, value) in app.ToList())
                    {
                        // Keeps the first `from` items of the existing array and appends the new
                        // ones: [a,b,c] with from 2 and items [x] gives [a,b,x]. A negative `from`
                        // keeps nothing; a missing array starts empty.
                        if (value is not JsonObject spec || Json.Int(spec["from"]) is not { } from) continue;
                        if (spec["items"] is not JsonArray items) continue;
                        var merged = new JsonArray();
                        if (Snapshot[path] is JsonArray existing)
                            foreach (var node in existing.Take(Math.Max(0, from)))
                                merged.Add(node?.DeepClone());
                        foreach (var node in items) merged.Add(node?.DeepClone());
                        Snapshot[path] = merged;
                    }
                // The sequence advances only after both edits are applied.
                patchSeq = seq;
                AbsorbTurns();
                break;
            case "turn":
                if (Json.Obj(data) is { } turn && TurnRow.From(turn) is { } row) turnMap[row.Id] = row;
                break;
            case "partial":
                if (Json.Obj(data) is not { } part) return;
                // A done frame removes the row; any other frame stores or replaces it with id -1,
                // and start defaults to 0.
                string pid = Json.Str(part["id"]);
                if (Json.Bool(part["done"])) partials.Remove(pid);
                else partials[pid] = TurnRow.Make(-1, Json.Str(part["speaker"]), Json.Int(part["start"]) ?? 0,
                                                  Json.Str(part["text"]), true);
                break;
            case "status":
                if (Json.Obj(data) is { } st)
                {
                    StatusState = Json.Str(st["state"]);
                    StatusNotice = Json.Str(st["notice"]);
                }
                break;
        }
    }

    /// <summary>
    /// Adds or replaces rows from the snapshot's turns array; it never removes any.
    /// </summary>
    private void AbsorbTurns()
    {
        foreach (var node in Json.List(Snapshot["turns"]))
            if (TurnRow.From(node) is { } row) turnMap[row.Id] = row;
    }

    public string StatusState { get; private set; } = "";
    public string StatusNotice { get; private set; } = "";

    /// Turns for the recording view: server rows plus live ASR partials with text.
    public List<TurnRow> Turns
    {
        get
        {
            var rows = new List<TurnRow>();
            // Server rows come first by ascending id, then partials by start time. Filtering
            // before numbering keeps the ids contiguous: partials starting at 300 and 100 become
            // -2 and -1.
            rows.AddRange(turnMap.Values.OrderBy(r => r.Id));
            rows.AddRange(partials.Values.OrderBy(r => r.Start)
                .Where(r => r.Text.Length > 0)
                .Select((r, i) => r with { Id = -(i + 1) })); // stable negative slots
            return rows;
        }
    }

    /// Researches (cards) + agent answers, newest first.
    public List<AgentCard> Cards
    {
        get
        {
            var cards = Json.List(Snapshot["research"]);
            // The research array is reversed, so its last entry is shown first.
            cards.Reverse();
            var aliases = Aliases;
            return cards.Select(c =>
            {
                string kind = Json.Str(c["kind"]);
                bool isAgent = kind == "agent";
                string agent = Json.Str(c["agent"]);
                // Agent entries use the agent field or "Agent" as label and get no kind; all other
                // entries are labelled "Research" with the kind capitalised. Headline and body go
                // through the alias table; quote and speaker do not.
                return new AgentCard(
                    Id: Json.Str(c["id"]),
                    Agent: isAgent ? (agent.Length == 0 ? "Agent" : agent) : "Research",
                    Kind: isAgent ? "" : Cap(kind),
                    Headline: Alias.Text(Json.Str(c["headline"]), aliases),
                    Body: Alias.Text(Json.Str(c["body"]), aliases),
                    Quote: Json.Str(c["quote"]),
                    Speaker: Json.Str(c["speaker"]),
                    Tools: Json.Strings(c["tools"]),
                    Sources: Json.List(c["sources"]).Select(s => new CardSource(Json.Str(s["title"]), Json.Str(s["url"])))
                        .Where(s => s.Url.Length > 0).ToList(),
                    Verdict: Json.Str(c["verdict"]),
                    Start: Json.Int(c["start"]) ?? 0,
                    Added: isAgent);
            }).ToList();
        }
    }

    /// <summary>
    /// Upper-cases only the first character: "risk" becomes "Risk".
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Collects the text field of each item, dropping empty ones.
    /// </summary>
    private static List<string> Texts(JsonNode? items) =>
        Json.List(items).Select(i => Json.Str(i["text"])).Where(t => t.Length > 0).ToList();

    /// Three shapes: the summarizer `final` (sections in display order), the structured
    /// `report`, or raw `points` as a last resort. Owners restate through the alias table.
    public SummaryModel Summary
    {
        get
        {
            // The final shape is used only when it has at least one section.
            if (Snapshot["final"] is JsonObject final && Json.List(final["sections"]).Count > 0)
            {
                // Listed ids sort first; all others share rank 4 and keep their original order.
                // Example: [topics, decisions, summary] gives summary, decisions, topics. Sections
                // without items are dropped after sorting.
                var rank = new Dictionary<string, int>
                    { ["summary"] = 0, ["takeaways"] = 1, ["next_steps"] = 2, ["decisions"] = 3 };
                var sections = Json.List(final["sections"])
                    .Select((s, i) =>
                    {
                        string id = Json.Str(s["id"]);
                        string title = Json.Str(s["title"]);
                        return (i, sec: new SummarySection(id,
                            title.Length == 0 ? Titles.GetValueOrDefault(id, id) : title,
                            Texts(s["items"]), id == "next_steps"));
                    })
                    .OrderBy(x => rank.GetValueOrDefault(x.sec.Id, 4)).ThenBy(x => x.i)
                    .Select(x => x.sec).Where(s => s.Items.Count > 0).ToList();
                // The true flag marks a summary built from the final shape.
                return new SummaryModel(Json.Str(final["title"]), sections, true);
            }

            // Example: owner restored to "Ana", present false, action "Send deck", due "Fri",
            // status done gives "Ana (not present) — Send deck — Fri (done)". An empty owner reads
            // "No owner yet".
            List<string> actionLines = Json.List(Snapshot["actions"])
                .Select(a =>
                {
                    string nm = Nm(Json.Str(a["owner"]));
                    string p = nm.Length == 0 ? "No owner yet" : nm + (Json.IsFalse(a["present"]) ? " (not present)" : "");
                    string due = Json.Str(a["due"]);
                    return $"{p} — {Json.Str(a["action"])}{(due.Length == 0 ? "" : " — " + due)}" +
                           (Json.Str(a["status"]) == "done" ? " (done)" : "");
                }).ToList();

            if (Snapshot["report"] is not JsonObject rep)
            {
                // Without a report, the sections are next steps from actions, then one section per
                // point kind titled by capitalising and adding "s", as "question" becomes
                // "Questions".
                var points = Json.List(Snapshot["points"]);
                var kinds = points.Select(p => Json.Str(p["kind"])).ToHashSet();
                // Example: kinds {opinion, zeta, decision, alpha} give decision, opinion, alpha,
                // zeta.
                var order = KindOrder.Where(kinds.Contains)
                    .Concat(kinds.Except(KindOrder).OrderBy(k => k, StringComparer.Ordinal));
                var sections = new List<SummarySection>();
                if (actionLines.Count > 0) sections.Add(new SummarySection("next", "Next steps", actionLines, true));
                sections.AddRange(order.Select(k => new SummarySection("kind:" + k, Cap(k) + "s",
                    points.Where(p => Json.Str(p["kind"]) == k)
                        .Select(p => Json.Str(p["speaker"]) + " — " + Json.Str(p["text"])).ToList(), false)));
                return new SummaryModel("", sections, false);
            }

            var bySection = new Dictionary<string, List<string>>();
            // When ids repeat, the first section with that id wins.
            foreach (var s in Json.List(rep["sections"])) bySection.TryAdd(Json.Str(s["id"]), Texts(s["items"]));
            // A section with no text items counts as missing, so the next choice is taken.
            List<string>? Some(string id) => bySection.GetValueOrDefault(id) is { Count: > 0 } items ? items : null;
            var output = new List<SummarySection>();
            void Add(string id, List<string>? items, bool checklist = false)
            {
                if (items is { Count: > 0 })
                    output.Add(new SummarySection(id, Titles.GetValueOrDefault(id, id), items, checklist));
            }
            Add("summary", bySection.GetValueOrDefault("summary"));
            // The snapshot's action lines win over the report's actions section, which wins over
            // its next section.
            Add("next", actionLines.Count > 0 ? actionLines : Some("actions") ?? Some("next"), true);
            var decisions = Texts(Snapshot["decisions"]);
            // Top-level decisions win over the report's decisions section.
            Add("decisions", decisions.Count == 0 ? bySection.GetValueOrDefault("decisions") : decisions);
            Add("open", Some("open") ?? Some("questions"));
            // Ids handled above, including "actions" and "questions", which are folded into other
            // sections; the loop skips them, and adds a repeated id once.
            var built = new HashSet<string> { "summary", "actions", "next", "decisions", "open", "questions" };
            foreach (var s in Json.List(rep["sections"])) // whatever the summarizer added in extra sections
            {
                string id = Json.Str(s["id"]);
                // Add returns false for ids already in the set, so handled and repeated ids are
                // skipped. Extra sections use the Titles heading or the raw id.
                if (built.Add(id)) Add(id, bySection.GetValueOrDefault(id));
            }
            return new SummaryModel(Json.Str(rep["title"]), output, false);
        }
    }

    /// Displays with at least one revision, ordered by agent, then by id.
    public List<DisplayMeta> Displays
    {
        get
        {
            if (Snapshot["displays"] is not JsonObject dict) dict = new JsonObject();
            var metas = new List<DisplayMeta>();
            foreach (var kv in dict)
            {
                // Entries without an integer rev of at least 1 are skipped.
                if (kv.Value is not JsonObject d || Json.Int(d["rev"]) is not { } rev || rev < 1) continue;
                metas.Add(new DisplayMeta(
                    Id: kv.Key,
                    Agent: Json.Str(d["agent"]),
                    Title: Nm(Json.Str(d["title"])),
                    Rev: rev,
                    At: Json.Str(d["at"]),
                    Turn: Json.Int(d["turn"]) ?? 0));
            }
            // Agents compare case-insensitively through lower-casing, with ties broken by ordinal
            // id.
            return metas.OrderBy(d => d.Agent.ToLowerInvariant(), StringComparer.Ordinal)
                        .ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
        }
    }

    /// Busy agents, in ascending id order.
    public List<BusyAgent> Busy
    {
        get
        {
            if (Snapshot["busy"] is not JsonObject m) m = new JsonObject();
            // Entries whose value is not an object are skipped.
            return m.Where(kv => kv.Value is JsonObject)
                    .Select(kv => new BusyAgent(kv.Key, Json.Str(kv.Value!["since"])))
                    .OrderBy(b => b.Id, StringComparer.Ordinal).ToList();
        }
    }

    /// "A working…" / "2 agents working" / "" — the thinking indicator, naming the agent.
    /// The id "research" is shown as "Research".
    public static string BusyLine(IReadOnlyList<BusyAgent> busy, Func<string, string> nameOf)
    {
        if (busy.Count == 0) return "";
        // Any count above one gives the count only, without names.
        if (busy.Count > 1) return $"{busy.Count} agents working";
        string id = busy[0].Id;
        // "An agent" is used only when nameOf returns null.
        return (id == "research" ? "Research" : nameOf(id) ?? "An agent") + " working…";
    }

    /// h:mm:ss / m:ss — the recording clock.
    public static string Clock(long ms)
    {
        // Negative input shows 0:00. Example: 65,000 ms gives "1:05", and 3,725,000 ms gives 3725
        // s, that is "1:02:05".
        long s = Math.Max(0, ms / 1000);
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }
}
