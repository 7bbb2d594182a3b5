/*
 * Pure transport helpers: audio constants, the allowed origin list, token checks, title
 * formatting, device key generation, hand-built JSON message strings and PCM16 sample encoding.
 */
using System.Text.RegularExpressions;

namespace Evnenex.Core;

/// The transport contract as pure functions, with no platform I/O.
public static class Wire
{
    public const int SampleRate = 24000;
    public const int FrameSamples = 1920;
    public const int Batch = 12;
    /// <summary>
    /// Equals SampleRate times two bytes per PCM16 sample; one frame of 1920 samples lasts 80 ms.
    /// </summary>
    public const int BytesPerSecond = 48000;
    public const int PreRollMaxSeconds = 300;

    public static readonly string[] BuiltInOrigins =
        { "https://app.host-a.example", "https://app.host-b.example" };

    /// Built-ins first in their fixed order, then the extra grants.
    public static List<string> Origins(IEnumerable<string>? extra = null)
    {
        var list = new List<string>(BuiltInOrigins);
        list.AddRange(extra ?? Array.Empty<string>());
        return list;
    }

    /// <summary>
    /// Exactly 20 characters, each a lowercase letter or a digit 2 to 7; null fails.
    /// </summary>
    private static readonly Regex TokenRx = new("^[a-z2-7]{20}$", RegexOptions.CultureInvariant);
    public static bool IsToken(string? t) => t is not null && TokenRx.IsMatch(t);

    /// "<label> · Sat 21 Jun, 19:04"
    public static string Title(string label, DateTime local) =>
        label + " · " + local.ToString("ddd d MMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// 32 random bytes → base64url-no-pad.
    public static string NewDeviceKey() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Standard base64 has no quote or backslash, so the frame needs no JSON escaping.
    /// </summary>
    public static string ScreenMessage(byte[] jpeg) =>
        "{\"trigger\":\"realtime_video.per_participant\",\"data\":{\"source\":\"screenshare\"," +
        "\"format\":\"jpeg\",\"frame\":\"" + Convert.ToBase64String(jpeg) + "\",\"keep\":true}}";

    /// The pre-roll request; a negative age is sent as 0.
    public static string PreRollMessage(int seconds, long agoMs) =>
        "{\"type\":\"preroll\",\"seconds\":" + seconds + ",\"agoMs\":" + Math.Max(0, agoMs) + "}";

    public static string Control(string type) => "{\"type\":\"" + type + "\"}";

    /// Float → little-endian PCM16.
    public static void Pcm16(float v, Span<byte> into)
    {
        // Out-of-range input is clamped first, so 1.0 gives 32767 and -1.0 gives -32767; the cast
        // truncates toward zero. The low byte is written first.
        short s = (short)(Math.Clamp(v, -1f, 1f) * 32767f);
        into[0] = (byte)s; into[1] = (byte)(s >> 8);
    }
}
