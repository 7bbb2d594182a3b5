/*
 * Tests Display.Decode, which reads a display file into blocks, applies caps for each kind and
 * drops whatever it cannot read. Also tests Aliased, which rewrites every text through a given
 * function, and FileUrl and ImageUrl, which build addresses only within the allowed origins and
 * the display's own folder.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 9: display panels, their files and images.
public class DisplayTests
{
    const string Site = "https://app.host-a.example";
    static readonly List<string> Origins = Wire.Origins();

    [Fact]
    public void ADisplayDecodesKnownBlocksWithinItsCaps()
    {
        var blocks = string.Join(",", Enumerable.Range(0, 6).Select(i => $$$"""{"kind":"image","image":{"src":"p{{{i}}}.png","alt":"a"}}"""));
        var d = Display.Decode($$"""
            {"title":"Speaker A","turn":4,"at":"2026-01-01T10:00:00Z","blocks":[{"kind":"video"},{"kind":"image"},{{blocks}},
              {"kind":"table","columns":["Who",1,2,3,4,5,6,7,8],"rows":[["Speaker A",2.5,true],"bad"]},
              {"kind":"bars","unit":"m","bars":[{"label":"x","value":1},{"label":3,"value":2},{"value":4},{"label":"y"}]},
              {"kind":"line","series":[{"name":"s","points":[{"x":1,"y":2},{"x":"b"}]}]},{"kind":"text","title":"eighth"},{"kind":"list","items":["ninth"]}]}
            """)!;
        // "video" and an image without its image object are dropped, only four images survive, and
        // the list stops at eight blocks, so the ninth, "list", is cut.
        Assert.Equal(["image", "image", "image", "image", "table", "bars", "line", "text"], d.Blocks.Select(b => b.Kind));
        Assert.Equal(["p0.png", "p1.png", "p2.png", "p3.png"], d.Blocks.Take(4).Select(b => b.Image.Src));
        var table = d.Blocks[4];
        // Columns stop at 8, the row "bad" is dropped, 2.5 becomes text and true becomes empty.
        Assert.Equal(8, table.Columns.Count);
        Assert.Equal([["Speaker A", "2.5", ""]], table.Rows);
        // The bar with a numeric label and the bar without a value are dropped; a missing label
        // becomes empty.
        Assert.Equal([new Bar("x", 1), new Bar("", 4)], d.Blocks[5].Bars);
        // x is kept as text, and the point without y is dropped.
        Assert.Equal([new Point("1", 2)], d.Blocks[6].Series[0].Points);
        Assert.Equal(4, d.Turn);

        var shown = d.Aliased(t => t.Replace("Speaker A", "Ana"));
        Assert.Equal("Ana", shown.Title);
        Assert.Equal("Ana", shown.Blocks[4].Rows[0][0]);
        // A non-integer turn reads as 0, and a top level that is not an object gives null.
        Assert.Equal(0, Display.Decode("""{"turn":2.5}""")!.Turn);
        Assert.Null(Display.Decode("[1]"));
    }

    [Fact]
    public void FileAndImageAddressesStayInTheirPlace()
    {
        var file = Display.FileUrl(Site + "/", "tok", "L1", 3, Origins)!;
        Assert.Equal(new Uri(Site + "/r/tok/displays/L1/3.json"), file);
        Assert.Null(Display.FileUrl("https://elsewhere.example", "tok", "L1", 3, Origins));
        // A token or id holding path or query characters, and revision 0, are refused.
        Assert.Null(Display.FileUrl(Site, "../tok", "L1", 3, Origins));
        Assert.Null(Display.FileUrl(Site, "tok", "L1?x", 3, Origins));
        Assert.Null(Display.FileUrl(Site, "tok", "L1", 0, Origins));

        var folder = new Uri(file, "./");
        Assert.Equal(new Uri(Site + "/r/tok/displays/L1/map.png"), Display.ImageUrl("map.png", folder));
        // An image must be a plain file name resolved inside the folder.
        foreach (var bad in new[] { "", "a/b.png", "..png", "https:x.png", "%2e%2e", "a?b", "a#b", "a\\b" })
            Assert.Null(Display.ImageUrl(bad, folder));
    }
}
