using System.Text;

namespace Evnenex.Core;

/// <summary>
/// Incremental Server-Sent-Events reader: push byte chunks in, get whole
/// <c>(event, data)</c> pairs out. Every event is framed as
/// <c>event:</c> + <c>data:</c> terminated by a blank line, so this needs no
/// per-type knowledge.
/// </summary>
// NOT thread-safe: Feed mutates unsynchronized buffer state.
public sealed class SseParser
{
    private readonly List<byte> buffer = new();
    private string ev = "";
    private readonly List<string> data = new();

    /// <summary>Append bytes; return every event completed by this chunk.</summary>
    public List<(string Event, string Data)> Feed(ReadOnlySpan<byte> chunk)
    {
        foreach (var b in chunk) buffer.Add(b);
        var events = new List<(string, string)>();
        while (true)
        {
            var i = buffer.IndexOf((byte)'\n');
            if (i < 0) break;
            // Drops the \r of a CRLF ending; a lone \r is not treated as a line break here.
            var end = i > 0 && buffer[i - 1] == (byte)'\r' ? i - 1 : i;
            // Decoding only whole lines keeps a multibyte UTF-8 character split across chunks
            // intact.
            var line = Encoding.UTF8.GetString(buffer.GetRange(0, end).ToArray());
            buffer.RemoveRange(0, i + 1);
            // A block with no data lines is discarded; several data lines are joined with "\n".
            if (line.Length == 0)
            {
                // blank line = event boundary
                if (data.Count > 0) events.Add((ev, string.Join("\n", data)));
                ev = "";
                data.Clear();
                continue;
            }
            if (line[0] == ':') continue; // comment / keep-alive
            var c = line.IndexOf(':');
            var name = c < 0 ? line : line[..c];
            var val = c < 0 ? "" : line[(c + 1)..];
            // Only one leading space is removed; any further spaces stay in the value.
            if (val.StartsWith(' ')) val = val[1..];
            switch (name)
            {
                case "event": ev = val; break;
                case "data": data.Add(val); break;
            }
        }
        return events;
    }
}
