namespace Evnenex.Core;

using System;
using System.IO;
using System.Text;

/// <summary>Diagnostics for the bridge, appended to <see cref="Path"/> when it is set.</summary>
public static class Log {
    private static readonly object Gate = new();
    public static string? Path;

    public static void Write(string line) {
        // Logging is off until Path is set.
        if (Path is null) {
            return;
        }
        try {
            // The lock keeps lines written from different threads of this process from
            // interleaving.
            lock (Gate) {
                File.AppendAllText(Path, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {line}\n", Encoding.UTF8);
            }
        } catch (IOException) {                   // an unwritable disk must not kill the bridge
        } catch (UnauthorizedAccessException) {
        }
    }
}
