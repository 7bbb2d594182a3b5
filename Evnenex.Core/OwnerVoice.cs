/*
 * Decides, frame by frame, when the local microphone carries the owner's own voice rather than
 * what leaks in from a live call. It opens a turn after two credited speech frames and closes it
 * after six frames without credit. Along the way it keeps running totals that Summary prints as
 * seconds.
 */
namespace Evnenex.Core;

/// <summary>Reads the room's open mic as the owner's voice while a call is underneath it.</summary>
public sealed class OwnerVoice
{
    public const float MicSpeech = 0.012f, MarginMin = 1.5f, CouplingTimes = 4, CallDecay = 0.7f, CallFloor = 0.003f;
    public const int OnsetFrames = 2, HangoverFrames = 6;
    public const double FrameSeconds = 0.08;

    /// <summary>
    /// Decaying peak of the call level, so the mic has to stay above the echo left behind by a call
    /// word that has just ended.
    /// </summary>
    private float env;
    private int run;
    private int gap;
    private int startFrame;

    public int Frames { get; private set; }
    public int Credited { get; private set; }
    public int Turns { get; private set; }
    public int Withheld { get; private set; }
    public int Blips { get; private set; }
    public bool Speaking { get; private set; }

    /// <returns>The frame index the owner's voice begins or ends on, where it does.</returns>
    public Edge? Feed(float mic, float call, float coupling)
    {
        env = Math.Max(call, env * CallDecay);
        bool speech = mic >= MicSpeech;
        // With coupling 0.3 the factor is max(1.5, 1.2) = 1.5, so when env is 0.01 the mic must
        // reach at least 0.015.
        bool credit = env < CallFloor || mic >= env * Math.Max(MarginMin, CouplingTimes * coupling);
        if (speech && !credit)
            Withheld++;
        // Withheld is counted whether or not a turn is open.
        int i = Frames++;
        if (!Speaking)
        {
            if (speech && credit)
            {
                if (++run >= OnsetFrames)
                {
                    Speaking = true;
                    gap = 0;
                    // If run reaches 2 at frame 10, the turn is dated back to frame 9.
                    startFrame = i - run + 1;
                    run = 0;
                    return new(true, startFrame);
                }
            }
            else
            {
                // A run that never reached onset is counted as blip frames.
                Blips += run;
                run = 0;
            }
        }
        else if (speech && credit)
        {
            gap = 0;
        }
        else if (++gap >= HangoverFrames)
        {
            // If speech was last credited at frame 20, gap reaches 6 at frame 26, and 26 − 6 marks
            // frame 20 as the last.
            return Stop(i - gap);
        }
        return null;
    }

    /// <returns>The final falling edge if a span is still open at the file's end.</returns>
    public Edge? Close() => Speaking ? Stop(Frames - 1 - gap) : null;

    private Edge Stop(int last)
    {
        Speaking = false;
        gap = 0;
        run = 0;
        // Inclusive count: frames 9 to 20 add 12.
        Credited += last - startFrame + 1;
        Turns++;
        return new(false, last);
    }

    /// <summary>Re-arms after a glitch window, with the credited totals kept.</summary>
    public void Restart()
    {
        // A span still open here is dropped without credit and without a falling edge.
        Speaking = false;
        env = 0;
        run = 0;
        gap = 0;
    }

    public readonly record struct Edge(bool Speaking, int Frame);

    private static string Sec(int frames) => (frames * FrameSeconds).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// The blip limit reads 2 × 80 = 160 ms; all frame counts are shown at 0.08 s each, in the
    /// invariant culture.
    /// </summary>
    public string Summary() =>
        $"owner voice: {Sec(Credited)} credited in {Turns} turn(s) of {Sec(Frames)}; " +
        $"{Sec(Withheld)} withheld (mic at speech level but the call as loud or louder: bleed or overlap); " +
        $"{Sec(Blips)} of blips under {OnsetFrames * (int)(FrameSeconds * 1000)} ms";
}
