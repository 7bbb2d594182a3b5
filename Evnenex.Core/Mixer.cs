namespace Evnenex.Core;

// The join of the two capture streams into one PCM block per tick. Owns the
// buffers, the queue bounds and the level tick. Each tick fans out in this
// order: OwnerSpeech per edge, then MicSilent, then Levels.
public sealed class Mixer
{
    readonly object            gate = new();
    readonly List<float>       call = [];
    readonly List<float>       mic  = [];
    public   readonly EchoGate Gate = new();

    MicSilenceGuard guard = new();
    OwnerVoice      voice = new();

    float peakCall, peakMic;
    int   ticks;

    public DateTime LastCall { get; private set; } = DateTime.MinValue;
    public DateTime LastMic  { get; private set; } = DateTime.MinValue;

    public event Action<bool>?           MicSilent;
    public event Action<bool, DateTime>? OwnerSpeech; // speaking, occurrence
    public void   ResetOwner() { lock (gate) voice = new OwnerVoice(); }

    // Finish the run; the name for bookkeeping.
    public string CloseOwner(DateTime now)
    {
        OwnerVoice.Edge? edge;
        string          name;
        int             total;
        // Edge, summary and frame count are read under one lock, so the closing stamp matches the
        // run it ends.
        lock (gate) { edge = voice.Close(); name = voice.Summary(); total = voice.Frames; }
        if (edge is { } closing)
            OwnerSpeech?.Invoke(false, now.AddSeconds(-(total - (closing.Frame + 1)) * OwnerVoice.FrameSeconds));
        return name;
    }

    public event Action<float, float>? Levels; // call peak, mic peak, over 62 ticks

    /// <summary>
    /// Both pushes and Tick share gate, so capture threads can append while a tick is pending
    /// without tearing the buffers.
    /// </summary>
    public void PushCall(float[] s, DateTime now) { lock (gate) { LastCall = now; call.AddRange(s); Trim(call); } }
    public void PushMic(float[] s, DateTime now)  { lock (gate) { LastMic  = now; mic.AddRange(s);  Trim(mic);  } }

    // Bounded against a source that stops answering; the drop is a gap in the
    // record, not a bug.
    static void Trim(List<float> a) { if (a.Count > Wire.SampleRate * 2) a.RemoveRange(0, a.Count - Wire.SampleRate); }

    public void Reset(DateTime now)
    {
        lock (gate) { call.Clear(); mic.Clear(); LastCall = LastMic = now; guard = new(); voice.Restart(); }
    }

    public byte[] Tick() => Tick(DateTime.UtcNow);

    // The absolute stamp places OwnerSpeech on the transcript's clock.
    public byte[] Tick(DateTime now)
    {
        List<OwnerVoice.Edge> edges = [];
        int total;
        var pcm = new byte[Wire.Batch * Wire.FrameSamples * 2];
        float absMic = 0;
        bool heard = false;
        bool? silent = null;
        (float c, float m)? stats = null;
        lock (gate)
        {
            for (int i = 0; i < Wire.Batch; i++)
            {
                var c = Take(call);
                var m = Take(mic);
                var o = Gate.Apply(c, m);
                // Voice detection uses the raw mic level, not the gated output.
                if (voice.Feed(Level(m), Level(c), Gate.Coupling) is { } edge) edges.Add(edge);
                foreach (var x in c) peakCall = Math.Max(peakCall, Math.Abs(x));
                foreach (var x in m) { peakMic = Math.Max(peakMic, Math.Abs(x)); absMic = Math.Max(absMic, Math.Abs(x)); }
                // Only a tick that got mic samples feeds the silence guard. Otherwise MicSilent is
                // not raised.
                if (m.Length > 0) heard = true;
                for (int k = 0; k < Wire.FrameSamples; k++)
                {
                    // A short or empty frame is padded with zeros, so the block length never
                    // changes.
                    float v = (k < c.Length ? c[k] : 0) + (k < o.Length ? o[k] : 0);
                    Wire.Pcm16(v, pcm.AsSpan((i * Wire.FrameSamples + k) * 2, 2));
                }
            }
            total = voice.Frames;
            if (heard) silent = guard.Feed(absMic, 0.96);
            // Peaks collect over 62 ticks, are reported once, then start again from zero.
            if (++ticks >= 62) { stats = (peakCall, peakMic); peakCall = peakMic = 0; ticks = 0; }
        }
        // Handlers run after the lock is released, so they never hold gate.
        foreach (var edge in edges)
            OwnerSpeech?.Invoke(edge.Speaking,
                now.AddSeconds(-(total - (edge.Speaking ? edge.Frame : edge.Frame + 1)) * OwnerVoice.FrameSeconds));
        if (silent is { } s) MicSilent?.Invoke(s);
        if (stats is { } peaks) Levels?.Invoke(peaks.c, peaks.m);
        return pcm;
    }

    static float Level(float[] a)
    {
        if (a.Length == 0) return 0;
        double s = 0;
        foreach (var x in a) s += x * x;
        return (float)Math.Sqrt(s / a.Length);
    }

    static float[] Take(List<float> a)
    {
        int k = Math.Min(Wire.FrameSamples, a.Count);
        var r = a.GetRange(0, k).ToArray();
        a.RemoveRange(0, k);
        return r;
    }
}
