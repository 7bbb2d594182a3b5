/*
 * Tests the audio path. AudioIn converts capture formats to mono floats at 24 kHz. EchoGate mutes
 * mic blocks that are only the call's echo. Mixer takes pushed call and mic samples, and each Tick
 * returns twelve 1920-sample frames of 16-bit PCM while raising OwnerSpeech and MicSilent. A tick
 * spans 12 × 1920 = 23040 samples, which is 0.96 s at 24 kHz, so each frame is 0.08 s.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 4: one mixed stream from the call and the room.
public class MixTests
{
    static readonly DateTime Now = new(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);

    static short At(byte[] pcm, int sample) => BitConverter.ToInt16(pcm, sample * 2);

    static float[] Of(int n, float v) => Enumerable.Repeat(v, n).ToArray();

    [Fact]
    public void ATickMixesTheCallAndTheMicIntoTwelveFrames()
    {
        var mixer = new Mixer();
        // The first frame holds the room over a silent call; the second the call alone.
        mixer.PushCall([.. Of(Wire.FrameSamples, 0), .. Of(10, 0.5f)], Now);
        mixer.PushMic(Of(10, 0.25f), Now);

        var pcm = mixer.Tick(Now);

        Assert.Equal(12 * 1920 * 2, pcm.Length);
        // 0.25 × 32767 = 8191.75 comes out as 8191 and 0.5 as 16383, so the conversion truncates;
        // sample 10 lies past the ten samples pushed.
        Assert.Equal(8191, At(pcm, 9));
        Assert.Equal(0, At(pcm, 10));
        Assert.Equal(16383, At(pcm, 1920 + 9));
        Assert.Equal(0, At(pcm, 1920 + 10));
        // Frames 2 to 11 had nothing pushed and come out as zeros, so the tick is padded to its
        // full length.
        Assert.All(Enumerable.Range(2 * 1920, 10 * 1920), i => Assert.Equal(0, At(pcm, i)));
    }

    [Fact]
    public void TheOwnersSpeechOverAQuietCallIsMarkedWithItsTimes()
    {
        var mixer = new Mixer();
        var edges = new List<(bool, DateTime)>();
        mixer.OwnerSpeech += (speaking, at) => edges.Add((speaking, at));
        // Four frames of speech, then silence.
        mixer.PushMic([.. Of(4 * 1920, 0.1f), .. Of(8 * 1920, 0)], Now);
        mixer.Tick(Now);
        // Speech starts in the tick's first frame, 0.96 s before Now, and stops after four 0.08 s
        // frames, 0.64 s before Now: the tick's samples are timed to end at Now.
        Assert.Equal([(true, Now.AddSeconds(-0.96)), (false, Now.AddSeconds(-0.64))], edges);
    }

    [Fact]
    public void SpeechThatNeverBeatsTheCallIsNotTheOwners()
    {
        var mixer = new Mixer();
        var edges = 0;
        mixer.OwnerSpeech += (_, _) => edges++;
        mixer.PushCall(Of(12 * 1920, 0.3f), Now);
        mixer.PushMic(Of(12 * 1920, 0.1f), Now);
        mixer.Tick(Now);
        Assert.Equal(0, edges);
        // A span still open when capture stops is closed with its falling edge.
        var open = new Mixer();
        var last = new List<bool>();
        open.OwnerSpeech += (s, _) => last.Add(s);
        open.PushMic(Of(12 * 1920, 0.1f), Now);
        open.Tick(Now);
        // Twelve frames of speech (0.96 s) are reported as 1.0 s in one turn, and CloseOwner
        // raises the falling edge that was still due.
        Assert.StartsWith("owner voice: 1.0 s credited in 1 turn(s)", open.CloseOwner(Now));
        Assert.Equal([true, false], last);
    }

    [Fact]
    public void ASilentMicIsReportedAfterThirtySecondsAndAgainWhenSoundReturns()
    {
        var mixer = new Mixer();
        var said = new List<bool>();
        mixer.MicSilent += said.Add;
        // The counts match ticks of 0.96 s: thirty-one make 29.76 s, short of thirty, and the
        // thirty-second makes 30.72 s.
        for (int i = 0; i < 31; i++) { mixer.PushMic([0f], Now); mixer.Tick(Now); }
        Assert.Empty(said);
        mixer.PushMic([0f], Now); mixer.Tick(Now);
        Assert.Equal([true], said);
        // A tick without mic samples says nothing either way.
        mixer.Tick(Now);
        mixer.PushMic([0.2f], Now); mixer.Tick(Now);
        Assert.Equal([true, false], said);
    }

    [Fact]
    public void TheEchoGateMutesPureEchoAndPassesTheOwnersVoice()
    {
        var gate = new EchoGate();
        var call = Of(480, 0.5f);
        // The first block only primes the gate and its output is not checked; on the second, with
        // the mic well under the call, the output is muted to zero.
        gate.Apply(call, Of(480, 0.1f));
        Assert.All(gate.Apply(call, Of(480, 0.1f)), v => Assert.Equal(0, v));

        var owner = new EchoGate();
        // A mic louder than the call passes untouched, even on the gate's first block.
        Assert.All(owner.Apply(Of(480, 0.1f), Of(480, 0.5f)), v => Assert.Equal(0.5f, v));
        // With the gate off, echo passes too.
        var off = new EchoGate { Enabled = false };
        off.Apply(call, Of(480, 0.1f));
        Assert.All(off.Apply(call, Of(480, 0.1f)), v => Assert.Equal(0.1f, v));
    }

    [Fact]
    public void CaptureFormatsBecomeMonoAt24kHz()
    {
        // 0.2 s of 48 kHz 16-bit stereo, left at half scale and right silent.
        var bytes = new byte[9600 * 4];
        for (int f = 0; f < 9600; f++) BitConverter.GetBytes((short)16384).CopyTo(bytes, f * 4);
        var mono = new AudioIn(48000, 2, 16, false).Convert(bytes);
        // 9600 frames at 48 kHz become about 4800 samples at 24 kHz; the loose range and the
        // checked middle leave the ends unchecked.
        Assert.InRange(mono.Length, 4400, 4800);
        // Half scale on one channel and silence on the other average to 0.25.
        Assert.All(mono[1000..4000], v => Assert.Equal(0.25f, v, 0.01f));

        var floats = new byte[8 * 2];
        BitConverter.GetBytes(0.5f).CopyTo(floats, 0);
        BitConverter.GetBytes(-0.5f).CopyTo(floats, 4);
        BitConverter.GetBytes(0.75f).CopyTo(floats, 8);
        BitConverter.GetBytes(0.25f).CopyTo(floats, 12);
        // The float stereo frames (0.5, −0.5) and (0.75, 0.25) average to 0 and 0.5; the 24-bit
        // bytes 00 00 40 read low byte first as 0x400000, half of full scale.
        Assert.Equal([0f, 0.5f], new AudioIn(24000, 2, 32, true).Convert(floats));
        Assert.Equal([0.5f], new AudioIn(24000, 1, 24, false).Convert([0, 0, 0x40]));

        Assert.Throws<NotSupportedException>(() => new AudioIn(48000, 2, 8, false));
        Assert.Throws<NotSupportedException>(() => new AudioIn(48000, 2, 16, true));
        Assert.Throws<NotSupportedException>(() => new AudioIn(0, 2, 16, false));
    }

    [Fact]
    public void Pcm16Saturates()
    {
        var b = new byte[2];
        // Out-of-range input clips to ±32767, so −2 gives −32767, not −32768; 0.5 gives 0x3FFF,
        // stored low byte first.
        Wire.Pcm16(2f, b);
        Assert.Equal(32767, BitConverter.ToInt16(b));
        Wire.Pcm16(-2f, b);
        Assert.Equal(-32767, BitConverter.ToInt16(b));
        Wire.Pcm16(0.5f, b);
        Assert.Equal(new byte[] { 0xFF, 0x3F }, b);
    }
}
