using System.Collections.Generic;

namespace Evnenex.Core;

// The chart and image primitives the content schema grows to cover.

/// <summary>One bar: a label and its value.</summary>
public sealed record Bar(string Label, double Value);

/// <summary>One point on a series: an x and a y. X is text because a category
/// chart uses years as labels and a continuous chart uses numbers as text.</summary>
public sealed record Point(string X, double Y);

/// <summary>A named series of points.</summary>
public sealed record Series(string Name, IReadOnlyList<Point> Points);

/// <summary>An image with its source, alt text and credit: a photograph, an
/// engraving, any artwork this program did not draw.</summary>
public sealed record DisplayImage(string Src, string Alt, string Credit);

/// <summary>One body block. <see cref="Kind"/> is the discriminator; every field
/// that kind needs is populated and the rest are left empty.</summary>
public sealed record Block(
    string Kind,
    string Title,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<string> Items,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<Bar> Bars,
    string Unit,
    IReadOnlyList<Series> Series,
    DisplayImage Image)
{
    /// <summary>The kinds this engine knows how to lay out and build.</summary>
    public static readonly HashSet<string> Known = new() { "text", "list", "table", "bars", "line", "image" };
}
