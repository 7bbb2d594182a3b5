/*
 * Gathers icon-font code points as string constants, so any control text set in that font can show
 * a symbol by name.
 */
namespace Evnenex.App;

/// <summary>Segoe Fluent / MDL2 glyph code points.</summary>
static class Glyph
{
    /// <summary>
    /// Each value is a one-character string rather than a char, so it can be assigned or
    /// concatenated as text directly.
    /// </summary>
    public const string Pause = "\uE769", Play = "\uE768", Stop = "\uE71A", Settings = "\uE713",
        Minimize = "\uE73F", Back = "\uE72B", Add = "\uE710", Close = "\uE711", Window = "\uE8A7",
        Chat = "\uE8BD", Down = "\uE74B", Check = "\uE73E", Warning = "\uE7BA", Lock = "\uE72E",
        Globe = "\uE774", Person = "\uE77B", Search = "\uE721", Mail = "\uE715";
    public const string Cloud = "\uE753", Save = "\uE74E", Mic = "\uE720", ChevronLeft = "\uE76B",
        ChevronRight = "\uE76C", ChevronDown = "\uE70D", List = "\uE8FD", Sparkle = "\uE9F5",
        Record = "\uE7C8", Picture = "\uEB9F";
}
