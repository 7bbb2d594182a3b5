namespace Evnenex.Core;

// A rectangle: position and size, with its right and bottom edges.
public readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
}

// Where the page is on the frame. Known browsers get a fixed top inset per
// process; the sides and bottom share one inset.
public static class PageCrop
{
    public const double SideInset = 8;
    public const double BottomInset = 8;
    public const double MinShare = 0.3;
    public const double MinPixels = 200;
    public static readonly (string Process, double CssPx)[] TopInsets =
    [
        ("chrome.exe", 78), ("msedge.exe", 78), ("brave.exe", 78),
        ("firefox.exe", 72), ("opera.exe", 72), ("vivaldi.exe", 72),
    ];

    public static double? TopInset(string process) =>
        TopInsets.FirstOrDefault(t => t.Process.Equals(process, StringComparison.OrdinalIgnoreCase)) is { Process: not null } t ? t.CssPx : null;

    // Content rect clamped into the image, for the pixels the caller has.
    // Null when the clamp leaves under 200 pixels a side or under 30% of the
    // image's area.
    public static Box? PixelRect(Box content, Box window, int imageWidth, int imageHeight)
    {
        if (window.W <= 0 || window.H <= 0 || imageWidth <= 0 || imageHeight <= 0 ||
            content.W <= 0 || content.H <= 0) return null;
        double sx = imageWidth / window.W;
        double sy = imageHeight / window.H;
        // Left and top round down and right and bottom round up, so partly covered pixels stay
        // inside. With a scale of 2, an offset of 100.3 becomes pixel 200.
        double l = Math.Floor((content.X - window.X) * sx);
        double top = Math.Floor((content.Y - window.Y) * sy);
        double r = Math.Ceiling((content.Right - window.X) * sx);
        double b = Math.Ceiling((content.Bottom - window.Y) * sy);
        l = Math.Max(0, l);
        top = Math.Max(0, top);
        r = Math.Min(imageWidth, r);
        b = Math.Min(imageHeight, b);
        var rect = new Box(l, top, r - l, b - top);
        // For a 1920×1080 image, the area must be at least 622,080 pixels.
        if (rect.W < MinPixels || rect.H < MinPixels || rect.W * rect.H < MinShare * imageWidth * imageHeight) return null;
        return rect;
    }

    // Pixel rect of the page from the per-browser insets; null in fullscreen
    // or for a process without a known inset.
    public static Box? FallbackRect(string process, Box window, double dpiScale, int imageWidth, int imageHeight, bool fullScreen)
    {
        if (fullScreen || TopInset(process) is not { } top) return null;
        // Insets are in CSS pixels and are scaled to device pixels. At 1.5, chrome.exe's 78
        // becomes 117 and each side 12.
        double side = SideInset * dpiScale;
        double bottom = BottomInset * dpiScale;
        double chrome = top * dpiScale;
        return PixelRect(
            new Box(window.X + side, window.Y + chrome, window.W - 2 * side, window.H - chrome - bottom),
            window, imageWidth, imageHeight);
    }
}

// One row of the live transcript. Text typed in the chat starts with the
// typed mark, which is stripped and kept as Typed. Id is read from the key "t".
public sealed record TurnRow(int Id, string Speaker, int Start, string Text, bool Typed, bool Partial)
{
    public const string TypedMark = "(typed in the chat)";

    public static TurnRow Make(int id, string speaker, int start, string text, bool partial = false) =>
        text.StartsWith(TypedMark, StringComparison.Ordinal)
            ? new(id, speaker, start, text[TypedMark.Length..].Trim(), true, partial)
            : new(id, speaker, start, text, false, partial);

    public static TurnRow? From(System.Text.Json.Nodes.JsonObject o) =>
        Json.Int(o["t"]) is { } id
            ? Make(id, Json.Str(o["speaker"]), Json.Int(o["start"]) ?? 0, Json.Str(o["text"]))
            : null;
}

// One cited source: a title and a link.
public sealed record CardSource(string? Title, string? Url);
