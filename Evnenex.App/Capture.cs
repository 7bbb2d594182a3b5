using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;
using Evnenex.Core;

namespace Evnenex.App;

/// <summary>One WASAPI capture: the call (a loopback of the default playback device) or the
/// room (the default recording device). Every chunk reaches the caller as 24 kHz mono floats.</summary>
public sealed class Capture : IDisposable
{
    readonly WasapiCapture device;
    readonly AudioIn audioIn;
    volatile bool disposed;

    /// <summary>The device's name and format, for the log.</summary>
    public string Format { get; }

    Capture(WasapiCapture device, string name, Action<float[]> samples, Action<string> stopped)
    {
        this.device = device;
        var f = device.WaveFormat;
        // A float device says so either in its encoding or in its extensible sub-format.
        bool isFloat = f.Encoding == WaveFormatEncoding.IeeeFloat
            || f is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        audioIn = new AudioIn(f.SampleRate, f.Channels, f.BitsPerSample, isFloat);
        Format = $"{name}: {f.SampleRate} Hz, {f.Channels} ch, {f.BitsPerSample} bit{(isFloat ? " float" : "")}";
        device.DataAvailable += (_, e) =>
        {
            var s = audioIn.Convert(e.Buffer.AsSpan(0, e.BytesRecorded));
            if (s.Length > 0) samples(s);
        };
        // Only a stop the device made by itself is reported: Controller restarts capture on it.
        device.RecordingStopped += (_, e) =>
        {
            if (!disposed) stopped(e.Exception?.Message ?? "the device stopped");
        };
        device.StartRecording();
    }

    /// <summary>The call's audio. Throws when there is no playback device.</summary>
    public static Capture Call(Action<float[]> samples, Action<string> stopped)
    {
        var d = WasapiLoopbackCapture.GetDefaultLoopbackCaptureDevice();
        return Open(new WasapiLoopbackCapture(d), d.FriendlyName, samples, stopped);
    }

    /// <summary>The room's microphone. Throws when there is no recording device.</summary>
    public static Capture Mic(Action<float[]> samples, Action<string> stopped)
    {
        var d = WasapiCapture.GetDefaultCaptureDevice();
        return Open(new WasapiCapture(d), d.FriendlyName, samples, stopped);
    }

    static Capture Open(WasapiCapture device, string name, Action<float[]> samples, Action<string> stopped)
    {
        try { return new Capture(device, name, samples, stopped); }
        catch { device.Dispose(); throw; }
    }

    public void Dispose()
    {
        disposed = true;
        device.Dispose();
    }
}
