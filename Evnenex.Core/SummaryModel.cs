namespace Evnenex.Core;

/// <summary>
/// One section of the Summary tab.
/// </summary>
public sealed record SummarySection(
    string Id,
    string Title,
    IReadOnlyList<string> Items,
    bool Checklist)
{
    /// <summary>Structural equality.</summary>
    public bool Same(SummarySection o) =>
        Id == o.Id && Title == o.Title && Checklist == o.Checklist && Items.SequenceEqual(o.Items);
}

/// <summary>
/// The Summary tab.
/// </summary>
public sealed record SummaryModel(string Title, IReadOnlyList<SummarySection> Sections, bool Final)
{
    /// <summary>
    /// Shared blank model. With no sections IsEmpty is true, and Same matches any model that has an
    /// empty title, no sections and Final false.
    /// </summary>
    public static readonly SummaryModel Empty =
        new("", Array.Empty<SummarySection>(), false);

    /// <summary>True when no section carries any items.</summary>
    public bool IsEmpty => Sections.All(s => s.Items.Count == 0);

    /// <summary>Structural equality.</summary>
    public bool Same(SummaryModel o) =>
        Title == o.Title && Final == o.Final && Sections.Count == o.Sections.Count &&
        Sections.Zip(o.Sections).All(p => p.First.Same(p.Second));
}
