/*
 * Wraps one session's audio socket. Frames given to Send go into the PreRoll until the server's
 * first "ready" text. Drain then sends the buffered audio in batches and afterwards switches Send
 * to direct live sending. Other text is parsed as JSON and raised as Warning when its text is
 * non-empty, or as Control for pause and resume. Socket closure is raised as Ended. Finish stops
 * the drain, discards the pre-roll and ends the stream.
 */
using Evnenex.Core;
using static Evnenex.Core.Wire;

namespace Evnenex.App;

public sealed class SessionLink
{
    public readonly SessionAddress Address;
    readonly Socket socket;
    readonly PreRoll preRoll;
    readonly object gate = new();
    bool live;
    volatile bool stopped, readySeen;
    public event Action<string>? Ended, Warning, Control;

    public SessionLink(SessionAddress a, SynchronizationContext? ui, PreRoll preRoll)
    {
        Address = a; this.preRoll = preRoll;
        socket = new Socket(a.AudioSocket, ui);
        socket.Closed += why => Ended?.Invoke(why);
        socket.Text += text =>
        {
            // "ready" is found by a substring match on the raw text, before any parsing. Only the
            // first match starts Drain, and that task is not awaited, so the handler returns at
            // once.
            if (text.Contains("\"ready\""))
            {
                if (!readySeen)
                {
                    readySeen = true;
                    Drain();
                }
                return;
            }
            var o = Json.Obj(text);
            if (o == null)
            {
                return;
            }
            var msg = Json.Str(o["type"]);
            if (msg == "warning")
            {
                var note = Json.Str(o["text"]);
                if (note is { Length: > 0 })
                {
                    Warning?.Invoke(note);
                }
            }
            if (msg is "pause" or "resume")
            {
                Control?.Invoke(msg);
            }
        };
    }

    public void Start() => socket.Start();

    /// <summary>
    /// Live is set only under the gate, once the pre-roll is empty or could not be delivered, so no
    /// frame is appended after the last drain.
    /// </summary>
    public void Send(byte[] frame, long startUtcMs)
    {
        lock (gate)
        {
            if (!live)
            {
                preRoll.Append(frame, startUtcMs);
                return;
            }
        }
        // Once live is set, frames skip the pre-roll and go out outside the lock.
        socket.SendAudio(frame);
    }

    async Task Drain()
    {
        try
        {
            var announced = false;
            // Frames can be appended while earlier batches are being sent, so the loop repeats. It
            // ends only when a DrainAll under the gate returns nothing, and live is set in that
            // same lock.
            while (!stopped)
            {
                List<PreRoll.Batch> batches;
                lock (gate)
                {
                    batches = preRoll.DrainAll();
                    if (batches.Count == 0)
                    {
                        live = true;
                        return;
                    }
                }
                if (!announced)
                {
                    announced = true;
                    // The byte count divided by BytesPerSecond is logged as seconds, so 96,000 bytes
                    // reads as 2.0 s.
                    var seconds = batches.Sum(b => (long)b.Data.Length) / (double)BytesPerSecond;
                    Log.Write($"pre-roll: sending {seconds:0.0} s of earlier audio before the live audio");
                    // The second value is how old the oldest buffered audio is. If it started
                    // 3,000 ms ago, it is 3000.
                    socket.SendText(PreRollMessage(PreRoll.Announce(seconds), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - batches[0].StartUtcMs));
                }
                foreach (var b in batches)
                {
                    if (stopped)
                    {
                        // On stop, the audio of every batch in this round is zeroed, including
                        // batches not yet sent.
                        foreach (var x in batches) { Array.Clear(x.Data); }
                        return;
                    }
                    await socket.SendAudioReliable(b.Data);
                    Array.Clear(b.Data);
                    // There is a 250 ms pause after each batch.
                    await Task.Delay(250);
                }
            }
        }
        catch (Exception e)
        {
            Log.Write("pre-roll: not delivered: " + e.GetType().Name);
            // Live audio goes out directly from now on rather than piling up in the pre-roll.
            lock (gate) { live = true; }
        }
    }

    public void SendControl(string type) => socket.SendText(Wire.Control(type));

    /// <summary>
    /// stopped is set first, so a running Drain quits at its next check.
    /// </summary>
    public void Finish() { stopped = true; preRoll.Discard(); socket.Finish(Wire.Control("endStream")); }
}
