/*
 * Turns repeated samples of the current call into recording steps. While idle, Step times how long
 * a call has stayed present and then counts StartDelay Step calls down to Start. While a recording
 * it started is running, Step times how long the call has been gone and then counts FinishDelay
 * Step calls down to Finish. Cancel, Keep and Reset clear this shared state, and Cancel and Reset
 * set Skipped so that call's key is not offered again.
 */
namespace Evnenex.Core;

/// <summary>
/// The automatic recording policy: call present for 4s — 3s countdown, start;
/// call gone — 2s confirm, 10s countdown, finish.
/// </summary>
public sealed class CallFlow
{
    public const int StartDelay = 3;
    public const int FinishDelay = 10;
    public const double CallSettle = 4;
    public const double CallGone = 2;

    public int? Countdown { get; private set; }
    public Call? CountdownCall { get; private set; }
    public int? FinishCountdown { get; private set; }
    public string Skipped { get; private set; }
    public bool AutoStarted { get; private set; }

    /// <summary>
    /// When the current call was first seen and when it disappeared; null means that timer is not
    /// running.
    /// </summary>
    DateTime? callSince, callGoneSince;

    public List<CallStep> Step(DateTime now, Call call, bool recording, bool starting, bool autoRecord)
    {
        var steps = new List<CallStep>();
        if (!recording && !starting)
        {
            if (call == null)
            {
                // A moment with no call clears Skipped, so a call with the same key can be offered
                // again later.
                if (Countdown != null) { StopCountdown(); steps.Add(CallStep.CountdownEnded); }
                callSince = null;
                Skipped = null;
                return steps;
            }
            if (Countdown is int c)
            {
                // Counts Step calls, not seconds: starting from 3, two ticks, then Start on the
                // third call.
                if (c > 1) { Countdown = c - 1; steps.Add(CallStep.CountdownTick); }
                else { StopCountdown(); AutoStarted = true; steps.Add(CallStep.Start); }
                return steps;
            }
            if (Skipped == call.Key || !autoRecord) return steps;
            callSince ??= now;
            // For example, a call first seen at 10.0s begins its countdown on the first Step at or
            // after 14.0s.
            if ((now - callSince.Value).TotalSeconds >= CallSettle)
            {
                Countdown = StartDelay;
                CountdownCall = call;
                steps.Add(CallStep.CountdownBegan);
            }
            return steps;
        }
        // Starting without yet recording does nothing here, and recordings this flow did not start
        // are never finished automatically.
        if (!recording || !AutoStarted) return steps;

        if (call != null)
        {
            callGoneSince = null;
            if (FinishCountdown != null) { FinishCountdown = null; steps.Add(CallStep.CallBack); }
            return steps;
        }
        callGoneSince ??= now;
        if (FinishCountdown is int f)
        {
            if (f > 1) { FinishCountdown = f - 1; steps.Add(CallStep.FinishTick); }
            else { FinishCountdown = null; steps.Add(CallStep.Finish); }
        }
        else if ((now - callGoneSince.Value).TotalSeconds >= CallGone)
        {
            FinishCountdown = FinishDelay;
            steps.Add(CallStep.FinishBegan);
        }
        return steps;
    }

    void StopCountdown() { Countdown = null; CountdownCall = null; }

    /// "No" on the join card: leave this call be.
    public bool Cancel()
    {
        if (Countdown == null) return false;
        Skipped = CountdownCall?.Key;
        StopCountdown();
        return true;
    }

    public bool Keep()
    {
        // Hands the recording back to the user: with AutoStarted false, later absences never
        // finish it.
        if (FinishCountdown == null) return false;
        FinishCountdown = null;
        AutoStarted = false;
        callGoneSince = null;
        return true;
    }

    /// A recording just ended: the current call is not started again.
    public void Reset(Call current)
    {
        AutoStarted = false;
        callGoneSince = null;
        FinishCountdown = null;
        callSince = null;
        // The idle phase then ignores this call key until a Step sees no call.
        if (current != null) Skipped = current.Key;
    }
}
