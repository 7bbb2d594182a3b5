namespace Evnenex.Core;

/// <summary>A rolling buffer of the most recent audio frames.</summary>
public sealed class PreRoll(int maxSeconds = Wire.PreRollMaxSeconds)
{
    /// <summary>
    /// Every member takes this lock, so appends, drains and reads never interleave.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Batch> batches = [];
    private long bytes;

    /// <param name="frame">The frame's bytes.</param>
    /// <param name="startUtcMs">When the frame began.</param>
    public void Append(byte[] frame, long startUtcMs)
    {
        lock (gate)
        {
            batches.Add(new(frame, startUtcMs));
            bytes += frame.Length;
            // At Wire.BytesPerSecond, 300 s is 14,400,000 bytes. The newest batch is always kept,
            // even when it alone is over the limit.
            while (bytes > (long)maxSeconds * Wire.BytesPerSecond && batches.Count > 1)
            {
                bytes -= batches[0].Data.Length;
                // Zeroed before it is dropped, so trimmed audio does not linger in memory.
                Array.Clear(batches[0].Data);
                batches.RemoveAt(0);
            }
        }
    }

    /// <summary>Unflushed depth in seconds.</summary>
    public double Seconds { get { lock (gate) { return bytes / (double)Wire.BytesPerSecond; } } }

    /// <summary>Start time of the oldest unflushed batch; null when empty.</summary>
    public long? FirstStartUtcMs { get { lock (gate) { return batches.Count > 0 ? batches[0].StartUtcMs : null; } } }

    /// <summary>Drop everything unflushed, as if from the start.</summary>
    public void Discard()
    {
        lock (gate)
        {
            foreach (var b in batches)
                Array.Clear(b.Data);
            batches.Clear();
            bytes = 0;
        }
    }

    /// <summary>Remove and return everything, atomically.</summary>
    public List<Batch> DrainAll()
    {
        lock (gate)
        {
            // The arrays are handed over as they are: the caller owns them and they are not zeroed
            // here.
            var all = new List<Batch>(batches);
            batches.Clear();
            bytes = 0;
            return all;
        }
    }

    /// <summary>Whole seconds to announce: rounded up and clamped to 1..300.</summary>
    public static int Announce(double seconds) => Math.Clamp((int)Math.Ceiling(seconds), 1, Wire.PreRollMaxSeconds);

    public readonly record struct Batch(byte[] Data, long StartUtcMs);
}
