// The shape of a chat history item, parsed from the JSON value handed in.

using System.Text.Json.Nodes;

namespace Evnenex.Core;

/// <summary>One timed line behind an answer: start time, speaker and text.</summary>
public sealed record ChatSource(long Start, string Speaker, string Text);

/// <summary>A link the agent showed: title + url.</summary>
public sealed record ChatLink(string Title, string Url);

/// <summary>
/// One turn of the chat: when, who, the words, how they came in, and the
/// sources and links behind them. Keys: at/role/text/via,
/// sources [{start,speaker,text}], links [{title,url}].
/// </summary>
public sealed record ChatEntry(string At, string Role, string Text, string Via,
                               IReadOnlyList<ChatSource> Sources, IReadOnlyList<ChatLink> Links)
{
    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    public bool FromZiggy => Role == "ziggy";

    public static ChatEntry Parse(JsonNode n)
    {
        // A non-object yields null, and ParseList drops nulls with OfType.
        if (n is not JsonObject o) return null;
        var text = Json.Str(o["text"]);
        // Entries without text are discarded, even when they have sources or links.
        if (text.Length == 0) return null;
        var sources = Json.List(o["sources"])
            .Select(s => new ChatSource((long)(Json.Num(s["start"]) ?? 0), Json.Str(s["speaker"]), Json.Str(s["text"])))
            .Where(s => s.Text.Length > 0).ToList();
        var links = Json.List(o["links"])
            .Select(l => new ChatLink(Json.Str(l["title"]), Json.Str(l["url"])))
            .Where(l => l.Url.Length > 0).ToList();
        return new ChatEntry(Json.Str(o["at"]), Json.Str(o["role"]), text, Json.Str(o["via"]), sources, links);
    }

    /// <summary>
    /// Anything that is not an array yields an empty list rather than null.
    /// </summary>
    public static List<ChatEntry> ParseList(JsonNode items) =>
        items is JsonArray arr ? arr.Select(Parse).OfType<ChatEntry>().ToList() : [];

    /// One source line: [clock] speaker: text.
    public static string SourceLine(ChatSource s) =>
        $"[{SessionModel.Clock(s.Start)}] {(s.Speaker.Length > 0 ? s.Speaker + ": " : "")}{s.Text}";
}
