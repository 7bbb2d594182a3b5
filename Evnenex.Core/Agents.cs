using System.Linq;
using System.Text.Json.Nodes;

namespace Evnenex.Core;

// A connected server, with its tools. Parsed from the api's wire server.list.
public sealed record ConnServer(string Id, string Name, string Status, IReadOnlyList<ConnTool> Tools) {
    /// <summary>
    /// Servers with no id, still pending, or with no tools are left out, so every server returned
    /// has at least one tool to offer.
    /// </summary>
    public static List<ConnServer> Parse(JsonObject? o) =>
        Json.List(o?["servers"]).Select(s => new ConnServer(
            Json.Str(s["id"]), Json.Str(s["name"]), Json.Str(s["status"]),
            Json.List(s["tools"]).Select(t => new ConnTool(
                Json.Str(t["name"]), Json.Str(t["description"]), Json.Bool(t["readOnly"]))).ToList()))
        .Where(s => s.Id.Length > 0 && s.Status != "pending" && s.Tools.Count > 0).ToList();
}

// One tool a connected server offers, and whether it only reads.
public sealed record ConnTool(string Name, string Detail, bool ReadOnly);

// The tools picked from one connected server, by the server's id.
public sealed record ConnPick(string Server, List<string> Tools);

// The agent being made, in the wire shape agents.create takes.
// Kept whole between uses, so filling the next agent in starts from these.
public sealed class AgentDraft {
    public string Name = "";
    public string Instructions = "";
    public string Pace = "normal";
    public bool Web;                          // whether it may search the web
    public string Model = "";                 // "" = the assistant's own voice
    public List<ConnPick> Connected = new();  // the other servers it can use

    public AgentDraft() { }
    public AgentDraft(JsonObject o) {
        Name = Json.Str(o["name"]);
        Instructions = Json.Str(o["instructions"]);
        var p = Json.Str(o["pace"]);
        // Any pace other than the three known ones falls back to "normal".
        Pace = p is "often" or "normal" or "rarely" ? p : "normal";
        Web = Json.Bool(o["web"]);
        Model = Json.Str(o["model"]);
        // Picks with no server name or no tools are dropped.
        Connected = Json.List(o["connected"])
            .Select(c => new ConnPick(Json.Str(c["server"]), Json.Strings(c["tools"]))).Where(c => c.Server.Length > 0 && c.Tools.Count > 0).ToList();
    }

    /// <summary>
    /// Name and instructions go out trimmed. Model is left out when empty, and connected is left
    /// out when no pick has tools.
    /// </summary>
    public JsonObject ToJson() {
        var j = new JsonObject {
            ["name"] = Name.Trim(), ["instructions"] = Instructions.Trim(),
            ["pace"] = Pace, ["web"] = Web,
        };
        if (Model.Length > 0) j["model"] = Model;
        var c = Connected.Where(c => c.Tools.Count > 0).ToList();
        if (c.Count > 0) j["connected"] = new JsonArray(c.Select(p => (JsonNode)new JsonObject {
            ["server"] = p.Server, ["tools"] = new JsonArray(p.Tools.Select(t => (JsonNode)t).ToArray())
        }).ToArray());
        return j;
    }

    public bool Picked(string server, string tool) => Connected.FirstOrDefault(c => c.Server == server)?.Tools.Contains(tool) ?? false;
    public void Pick(string server, string tool, bool on) {
        var pick = Connected.FirstOrDefault(c => c.Server == server);
        if (pick == null) { if (!on) return; pick = new ConnPick(server, new()); Connected.Add(pick); }
        // Removing first means a tool is never listed twice, whether it is turned on or off.
        pick.Tools.Remove(tool);   // no duplicates
        if (on) pick.Tools.Add(tool);
        // A server with no tools left is dropped, so Pick never leaves an empty entry in
        // Connected.
        if (pick.Tools.Count == 0) Connected.Remove(pick);
    }
    public int ConnectedToolCount => Connected.Sum(c => c.Tools.Count);

    /// <summary>
    /// Going through ToJson gives the copy its own pick lists. Name and instructions are set back
    /// afterwards because ToJson trims them.
    /// </summary>
    public AgentDraft Copy() => new(ToJson()) { Name = Name, Instructions = Instructions };
}

// One choice in the voice list: Spec is what goes in `model` in agents.create.
// A group holds one provider's choices.
public sealed record ModelChoice(string Spec, string Name, string Note);
public sealed record ModelGroup(string Provider, IReadOnlyList<ModelChoice> Models);

// What the session offers for filling in agents, from session.info.
// Per session: another session has its own.
public sealed class SetupInfo {
    public bool On = true;
    public List<AgentDraft> Starters = new();   // featured
    public List<AgentDraft> Library = new();    // catalog
    public int PerSession = 3, NameMax = 40, InstructionsMax = 1500, InstructionsMin = 10;
    public int McpServers = 2, McpTools = 20;
    public List<ModelGroup> Models = new();     // the voice block, under each provider

    public SetupInfo() { }
    public SetupInfo(JsonObject o) {
        // On stays true unless the session marks it false.
        On = !Json.IsFalse(o["on"]);
        Starters = Json.List(o["starters"]).Select(a => new AgentDraft(a)).ToList();
        Library = Json.List(o["library"]).Select(a => new AgentDraft(a)).ToList();
        // Each limit keeps its default when the session doesn't send it, and all of them do when
        // bounds is missing.
        PerSession = Json.Int(o["perSession"]) ?? 3;
        var b = o["bounds"] as JsonObject;
        NameMax = Json.Int(b?["name"]) ?? 40;
        InstructionsMax = Json.Int(b?["instructions"]) ?? 1500;
        McpServers = Json.Int(b?["mcpServers"]) ?? 2;
        McpTools = Json.Int(b?["mcpTools"]) ?? 20;
        Models = Json.List(o["models"]).Select(g => new ModelGroup(Json.Str(g["provider"]),
            Json.List(g["models"]).Select(m => new ModelChoice(Json.Str(m["spec"]), Json.Str(m["name"]), Json.Str(m["note"]))).ToList())).ToList();
    }

    // The reason the api would give for a draft, or null when it would take it.
    public string? Problem(AgentDraft d, int agentsInSession) {
        // The checks run in order, and only the first failing one is reported.
        if (d.Name.Trim().Length == 0) return "Give it a name.";
        if (d.Name.Trim().Length > NameMax) return $"Keep the name to {NameMax} characters.";
        if (d.Instructions.Trim().Length < InstructionsMin) return "Say what it should do (at least 10 characters).";
        if (d.Instructions.Trim().Length > InstructionsMax) return $"Say what it should do in at most {InstructionsMax} characters.";
        // Counts the agents already in the session. With 3 allowed and 3 present, a new one is
        // refused.
        if (agentsInSession >= PerSession) return $"A session can have {PerSession} agents. Remove one first.";
        if (d.Connected.Count > McpServers) return $"An agent can use tools from at most {McpServers} servers.";
        if (d.ConnectedToolCount > McpTools) return $"An agent can have at most {McpTools} tools.";
        return null;
    }
}
