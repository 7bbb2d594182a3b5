using NAudio.Dsp;

namespace Evnenex.Core;

// A capture device's samples turned into mono float samples at 24 kHz. The
// channels are averaged into one, and NAudio's WDL resampler does the rate when
// the device's isn't 24 kHz already. The resampler keeps its own state between
// calls, so each chunk comes out continuing from the one before.
public sealed class AudioIn {
    readonly int rate, channels, bits;
    readonly bool isFloat;
    readonly WdlResampler? resampler;   // null when it's already 24 kHz

    public AudioIn(int rate, int channels, int bits, bool isFloat) {
        // Integer samples must be 16, 24 or 32 bit, and float samples 32 or 64 bit.
        if (rate <= 0 || channels <= 0 || !(isFloat
            ? bits is 32 or 64 : bits is 16 or 24 or 32))
            throw new NotSupportedException($"unsupported capture format: " +
                $"{rate} Hz, {channels} ch, {bits} bit{(isFloat ? " float" : "")}");
        this.rate = rate;
        this.channels = channels;
        this.bits = bits;
        this.isFloat = isFloat;
        if (rate != Wire.SampleRate) {
            resampler = new WdlResampler();
            // Interpolating, with two lowpass passes and no sinc filter.
            resampler.SetMode(true, 2, false, 64, 32);
            resampler.SetFilterParms(0.693f, 0.707f);
            resampler.SetFeedMode(true);   // the input count is given, the output follows
            resampler.SetRates(rate, Wire.SampleRate);
        }
    }

    public float[] Convert(ReadOnlySpan<byte> data) {
        // For example, 16-bit stereo gives 2 * 2 = 4 bytes per frame. Bytes past the last whole
        // frame are ignored.
        int frameBytes = bits / 8 * channels;
        int frames = data.Length / frameBytes;
        if (frames == 0) return [];
        var mono = new float[frames];
        for (int f = 0; f < frames; f++) {
            double sum = 0;
            for (int ch = 0; ch < channels; ch++)
                sum += Sample(data.Slice(f * frameBytes + ch * bits / 8, bits / 8));
            // For example, stereo samples of 0.5 and -0.5 average to 0.
            mono[f] = (float)(sum / channels);
        }
        if (resampler == null) return mono;
        // The resampler may ask for fewer frames than were captured, so only that many are copied
        // and fed.
        int got = resampler.ResamplePrepare(frames, 1, out float[] src, out int offset);
        Array.Copy(mono, 0, src, offset, Math.Min(got, frames));
        // Room for the rate-scaled count plus 64 of slack. For example, 480 frames at 48 kHz give
        // 240 + 64 = 304.
        var resampled = new float[frames * Wire.SampleRate / rate + 64];
        int wrote = resampler.ResampleOut(resampled, 0,
            Math.Min(got, frames), resampled.Length, 1);
        return resampled[..wrote];
    }

    float Sample(ReadOnlySpan<byte> b) => isFloat
        ? bits == 32 ? BitConverter.ToSingle(b)
            : (float)BitConverter.ToDouble(b)
        : bits == 16 ? BitConverter.ToInt16(b) / 32768f
            : bits == 24 ? (b[2] << 24 | b[1] << 16 | b[0] << 8) / 2147483648f
            : BitConverter.ToInt32(b) / 2147483648f;
}
