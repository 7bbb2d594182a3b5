namespace Evnenex.Core;

/// <summary>
/// One access to the microphone as Windows records it: either a packaged app
/// or a desktop process.
/// </summary>
public sealed record MicUse(string Key, bool Packaged, long Start, long Stop)
{
    /// <summary>Holding the microphone right now: Start set, Stop zero or older than Start.</summary>
    public bool InUse => Start > 0 && (Stop == 0 || Stop < Start);

    /// <summary>exe for desktop apps; package family name for sandboxed ones (which have no exe).</summary>
    public string Name =>
        Packaged ? Key : Key[(Key.LastIndexOf('#') + 1)..];
}
