/*
 * Turns JSON text into a bounded, all-strings display record: a top-level title, an "at" string,
 * an integer turn and up to eight blocks whose lists are capped by the constants below. Malformed
 * or wrong-typed parts fall back to empty strings, empty lists or a skipped entry rather than
 * failing. The record can then have its visible text rewritten through Aliased. It also builds the
 * address of a display's JSON file and the address of an image inside a folder.
 */
using System.Text.Json.Nodes;

namespace Evnenex.Core;

public sealed record Display(string Title, string At, int Turn, IReadOnlyList<Block> Blocks)
{
    public const int MaxBlocks = 8, MaxImages = 4, MaxColumns = 8, MaxRows = 50, MaxBars = 30, MaxSeries = 4, MaxPoints = 100;

    /// <summary>
    /// A string value is kept as is and a numeric value goes through Json.Number; booleans,
    /// objects, arrays and null all become "".
    /// </summary>
    private static string Cell(JsonNode? n) => n is JsonValue v && (v.TryGetValue(out string? s) ? s : v.TryGetValue(out double d) ? Json.Number(d) : null) is { } c ? c : "";

    private static List<string> Cells(JsonNode? n) => n is JsonArray a ? a.Select(Cell).ToList() : [];

    private static string OptStr(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s! : "";

    private static Block ReadBlock(JsonObject o)
    {
        var rows = o["rows"] is JsonArray rr
            ? rr.OfType<JsonArray>().Take(MaxRows).Select(r => (IReadOnlyList<string>)Cells(r).Take(MaxColumns).ToList()).ToList()
            : [];
        var bars = o["bars"] is JsonArray bb
            ? bb.OfType<JsonObject>().Where(b => b["label"] is not JsonNode || b["label"] is JsonValue lv && lv.TryGetValue(out string? _))
                .Select(b => Json.Num(b["value"]) is { } value ? new Bar(OptStr(b["label"]), value) : null)
                .OfType<Bar>().Take(MaxBars).ToList()
            : [];
        var series = o["series"] is JsonArray ss
            ? ss.OfType<JsonObject>().Take(MaxSeries).Select(s =>
            {
                var pts = s["points"] is JsonArray pp
                    ? pp.OfType<JsonObject>().Select(p => Json.Num(p["y"]) is { } y ? new Point(Cell(p["x"]), y) : null).OfType<Point>().Take(MaxPoints).ToList()
                    : [];
                return new Series(OptStr(s["name"]), pts);
            }).ToList()
            : [];
        var img = o["image"] is JsonObject im ? new DisplayImage(OptStr(im["src"]), OptStr(im["alt"]), OptStr(im["credit"])) : null;
        return new Block(
            OptStr(o["kind"]), OptStr(o["title"]),
            Cells(o["paragraphs"]), Cells(o["items"]),
            Cells(o["columns"]).Take(MaxColumns).ToList(),
            rows, bars, OptStr(o["unit"]), series, img);
    }

    /// <summary>
    /// Only text a reader sees is passed through nm; At, Kind, Unit, series names, points and the
    /// image are left untouched.
    /// </summary>
    public Display Aliased(Func<string, string> nm) => this with
    {
        Title = nm(Title),
        Blocks = Blocks.Select(b => b with
        {
            Title = nm(b.Title),
            Paragraphs = b.Paragraphs.Select(nm).ToList(),
            Items = b.Items.Select(nm).ToList(),
            Columns = b.Columns.Select(nm).ToList(),
            Rows = b.Rows.Select(r => (IReadOnlyList<string>)r.Select(nm).ToList()).ToList(),
            Bars = b.Bars.Select(x => x with { Label = nm(x.Label) }).ToList(),
        }).ToList()
    };

    public static Display? Decode(string json)
    {
        var o = Json.Obj(json);
        if (o is null)
            return null;
        var blocks = new List<Block>();
        var images = 0;
        // Unknown kinds are dropped before the image count, so they use up neither the image nor
        // the block cap.
        if (o["blocks"] is JsonArray arr)
            foreach (var b in arr.OfType<JsonObject>().Select(ReadBlock).Where(b => Block.Known.Contains(b.Kind)))
            {
                if (b.Kind == "image")
                {
                    // An image block with no image object, or a fifth one, is skipped outright.
                    if (b.Image is null || images >= MaxImages)
                        continue;
                    images++;
                }
                if (blocks.Count < MaxBlocks)
                    blocks.Add(b);
            }
        // Only a whole number is taken: 3 or 3.0 gives 3, while 3.5 or "3" gives 0.
        int turn = o["turn"] is JsonValue v && v.TryGetValue<double>(out var tn) && tn == Math.Round(tn) ? (int)tn : 0;
        return new Display(OptStr(o["title"]), OptStr(o["at"]), turn, blocks);
    }

    private static bool Plain(string t) => t.Length > 0 && !t.Contains('/') && !t.Contains("..") && !t.Contains('?') && !t.Contains('#') && !t.Contains('\\');

    public static Uri? FileUrl(string site, string token, string lens, int rev, IReadOnlyList<string> origins)
    {
        // One trailing slash is cut before the origin lookup, so a site S with a trailing slash
        // matches S, and token t, lens l and rev 2 give S/r/t/displays/l/2.json.
        string s = site.EndsWith('/') ? site[..^1] : site;
        return origins.Contains(s) && Plain(token) && Plain(lens) && rev >= 1
            ? new Uri($"{s}/r/{token}/displays/{lens}/{rev}.json") : null;
    }

    /// <summary>
    /// Only a bare file name resolves against folder; any separator, "..", scheme colon, query,
    /// fragment or percent escape gives null.
    /// </summary>
    public static Uri? ImageUrl(string src, Uri folder) => src.Length == 0 || src.Contains('/') || src.Contains("..") || src.Contains('\\')
        || src.Contains(':') || src.Contains('?') || src.Contains('#') || src.Contains('%') ? null : new Uri(folder, src);
}
