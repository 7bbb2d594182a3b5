namespace Evnenex.Core;

/// <summary>
/// One agent tile on the board.
/// </summary>
public sealed record AgentCard(
    string Id,
    string Agent,
    string Kind,
    string Headline,
    string Body,
    string Quote,
    string Speaker,
    IReadOnlyList<string> Tools,
    IReadOnlyList<CardSource> Sources,
    string Verdict,
    int Start,
    bool Added)
{
    /// <summary>Structural equality (sequences compared by content).</summary>
    public bool Same(AgentCard o) =>
        Id == o.Id && Agent == o.Agent && Kind == o.Kind && Headline == o.Headline &&
        Body == o.Body && Quote == o.Quote && Speaker == o.Speaker && Verdict == o.Verdict &&
        Start == o.Start && Added == o.Added &&
        Tools.SequenceEqual(o.Tools) && Sources.SequenceEqual(o.Sources);
}
