namespace Evnenex.Core;

/// <summary>Surfaces a fully silent microphone after 30 seconds of below -120 dBFS peaks.</summary>
public sealed class MicSilenceGuard
{
    /// <summary>Seconds of silence before the guard reports.</summary>
    public const double After = 30;

    /// <summary>Seconds of unbroken sub -120 dBFS peaks; any louder peak resets it.</summary>
    public double Quiet { get; private set; }

    /// <summary>Whether the announcement has been surfaced.</summary>
    public bool Silent { get; private set; }

    /// <param name="dt">Seconds of audio in this callback.</param>
    /// <returns>true = surface, false = the device spoke, null = nothing to say.</returns>
    public bool? Feed(float peak, double dt)
    {
        // 1e-6 is -120 dBFS. Exact zero counts as quiet, and any louder peak resets the count.
        Quiet = peak < 1e-6f ? Quiet + dt : 0;
        var now = Quiet >= After;
        // Reports only changes: true once on crossing 30 s, false once when sound returns after
        // that.
        bool? edge = now != Silent ? now : null;
        Silent = now;
        return edge;
    }
}
