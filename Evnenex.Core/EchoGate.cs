namespace Evnenex.Core;

/// <summary>Mutes the mic while the call is live and the mic carries no more than the call's echo, ramped across each buffer.</summary>
public sealed class EchoGate
{
    /// <summary>Passthrough when off.</summary>
    public bool Enabled = true;

    /// <summary>Call level below which the gate stays open.</summary>
    private const float CallFloor = 0.003f;

    /// <summary>
    /// Both carry state from one buffer to the next.
    /// </summary>
    private float prevCall;
    private int hold;

    /// <returns>The same number of frames, each softened as it goes.</returns>
    /// <param name="call">The call's samples for the same span.</param>
    /// <param name="mic">The microphone's samples.</param>
    public float[] Apply(float[] call, float[] mic)
    {
        var c = Rms(call);
        var m = Rms(mic);
        // The louder of this and the previous call level, so the tail of a call word still counts.
        float lead = Math.Max(c, prevCall);
        prevCall = c;
        float target = 1;
        if (Enabled && lead > CallFloor)
        {
            // The mic level relative to the call; with Coupling at 0.3, a k above 0.77 counts as
            // the owner speaking.
            float k = m / lead;
            // Values at or above 2.5× Coupling are taken as the owner's voice and are not learnt.
            if (k < Coupling)
                Coupling = 0.8f * Coupling + 0.2f * k;
            else if (k < Coupling * 2.5f)
                Coupling = 0.97f * Coupling + 0.03f * k;
            bool coupled = k > Coupling * 2.5f + 0.02f;
            // Held for three buffers after the mic falls back, so a short gap between
            // the owner's words does not cut them off.
            if (coupled)
                hold = 3;
            else if (hold > 0)
                hold--;
            target = coupled || hold > 0 ? 1 : 0;
        }
        else
        {
            // With the call quiet or the gate off, the target stays 1 and no hold carries over.
            hold = 0;
        }
        // Cloned so the caller's mic array is left untouched.
        var o = (float[])mic.Clone();
        int n = Math.Max(1, o.Length);
        for (int i = 0; i < o.Length; i++)
            o[i] *= gain + (target - gain) * i / n;
        gain = target;
        return o;
    }

    /// <summary>The mic-to-call level ratio of the room's echo, learnt while the call is live: quickly downward, slowly upward.</summary>
    public float Coupling { get; private set; } = 0.3f;

    private float gain = 1;

    private static float Rms(float[] s)
    {
        // An empty buffer counts as silence.
        if (s.Length == 0)
            return 0;
        double sum = 0;
        foreach (float f in s)
            sum += f * f;
        return (float)Math.Sqrt(sum / s.Length);
    }
}
