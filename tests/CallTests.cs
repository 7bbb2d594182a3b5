/*
 * Covers automatic call recording. CallApps.Scan picks the newest known call program from the
 * microphone's holders, leaving out this program, and CallFlow.Step turns a call that is present
 * or absent over time into countdown, start and finish steps. Step takes the time, the found call
 * or null, whether a recording is running, whether one is starting, and whether auto-record is on.
 * The tests advance a fixed clock one second at a time.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 2: calls recorded automatically, from the microphone's holders to the flow's steps.
public class CallTests
{
    /// <summary>
    /// A fixed start, so every step's time is an exact offset from it.
    /// </summary>
    static readonly DateTime T0 = new(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);

    static Call? Found(params MicUse[] uses) => CallApps.Scan(uses, "evnenex.exe").Match;

    /// <summary>
    /// Paths here use '#' between folders, and the reported names keep only the last part, as the
    /// expected names show.
    /// </summary>
    static readonly MicUse Zoom = new(@"C:#Program Files#Zoom#bin#Zoom.exe", false, 100, 0);

    [Fact]
    public void ScanFindsTheNewestCallAndLeavesThisProgramOut()
    {
        // The names come back in descending order of the third value; this program's own exe and
        // the holder with a nonzero fourth value are absent.
        var (match, names) = CallApps.Scan([
            Zoom,
            new("MSTeams_8wekyb3d8bbwe", true, 200, 0),
            new(@"C:#Users#ana#evnenex.exe", false, 300, 0),
            new(@"C:#Slack#slack.exe", false, 50, 60),
            new(@"C:#Tools#recorder.exe", false, 400, 0),
        ], "evnenex.exe");

        // The packaged holder, whose third value is higher than the desktop one, wins the match.
        Assert.Equal("Teams", match!.App);
        Assert.Equal(["ms-teams.exe"], match.Exes);
        Assert.Equal(["recorder.exe", "MSTeams_8wekyb3d8bbwe", "Zoom.exe"], names);
        // An exe row never matches a packaged hold, nor a package row a desktop one.
        Assert.Null(Found(new MicUse("zoom.exe", true, 1, 0)));
        Assert.Null(Found(new MicUse(@"C:#MSTeams_x.exe", false, 1, 0)));
    }

    [Fact]
    public void ACallCountsDownStartsAndFinishesAfterItEnds()
    {
        var flow = new CallFlow();
        var call = Found(Zoom);
        var steps = new List<CallStep>();
        // The call must be seen from seconds 0 to 3 before anything happens; steps begin at second
        // 4, and Start comes at 7.
        for (int s = 0; s <= 3; s++) Assert.Empty(flow.Step(T0.AddSeconds(s), call!, false, false, true));
        for (int s = 4; s <= 7; s++) steps.AddRange(flow.Step(T0.AddSeconds(s), call!, false, false, true));
        Assert.Equal([CallStep.CountdownBegan, CallStep.CountdownTick, CallStep.CountdownTick, CallStep.Start], steps);
        Assert.True(flow.AutoStarted);

        steps.Clear();
        for (int s = 8; s <= 20; s++) steps.AddRange(flow.Step(T0.AddSeconds(s), null!, true, false, true));
        // While recording with no call, the flow gives FinishBegan, nine ticks and then Finish;
        // the remaining seconds add nothing.
        Assert.Equal([CallStep.FinishBegan, .. Enumerable.Repeat(CallStep.FinishTick, 9), CallStep.Finish], steps);
    }

    [Fact]
    public void NothingCountsDownWithAutoRecordOffOrWhileStarting()
    {
        var flow = new CallFlow();
        Assert.Empty(flow.Step(T0, Found(Zoom)!, false, false, false));
        Assert.Empty(flow.Step(T0.AddSeconds(10), Found(Zoom)!, false, false, false));
        // A recording that is starting also suppresses the countdown, even with auto-record on.
        Assert.Empty(flow.Step(T0.AddSeconds(20), Found(Zoom)!, false, true, true));
    }

    [Fact]
    public void ACancelledCallIsSkippedUntilItLeaves()
    {
        var flow = new CallFlow();
        var call = Found(Zoom)!;
        flow.Step(T0, call, false, false, true);
        Assert.Equal([CallStep.CountdownBegan], flow.Step(T0.AddSeconds(4), call, false, false, true));
        // Cancel returns true only while a countdown is running, so a second Cancel is false.
        Assert.True(flow.Cancel());
        Assert.False(flow.Cancel());
        Assert.Empty(flow.Step(T0.AddSeconds(30), call, false, false, true));
        // The call leaves and comes back: it counts down again after settling.
        Assert.Empty(flow.Step(T0.AddSeconds(31), null!, false, false, true));
        flow.Step(T0.AddSeconds(32), call, false, false, true);
        Assert.Equal([CallStep.CountdownBegan], flow.Step(T0.AddSeconds(36), call, false, false, true));
        // Losing the call mid-countdown ends the countdown.
        Assert.Equal([CallStep.CountdownEnded], flow.Step(T0.AddSeconds(37), null!, false, false, true));
    }

    static CallFlow Recording(Call call)
    {
        var flow = new CallFlow();
        for (int s = 0; s <= 7; s++) flow.Step(T0.AddSeconds(s), call, false, false, true);
        return flow;
    }

    [Fact]
    public void KeepTurnsTheRecordingIntoAManualOneAndTheCallMayComeBack()
    {
        var call = Found(Zoom)!;
        var flow = Recording(call);
        // No step comes at second 8; FinishBegan only appears at 10.
        flow.Step(T0.AddSeconds(8), null!, true, false, true);
        Assert.Equal([CallStep.FinishBegan], flow.Step(T0.AddSeconds(10), null!, true, false, true));
        // The call reappearing during the finish countdown yields CallBack.
        Assert.Equal([CallStep.CallBack], flow.Step(T0.AddSeconds(11), call, true, false, true));
        flow.Step(T0.AddSeconds(12), null!, true, false, true);
        Assert.Equal([CallStep.FinishBegan], flow.Step(T0.AddSeconds(14), null!, true, false, true));

        // Keep during a finish stops it and clears AutoStarted, so later absences yield nothing
        // and a second Keep is false.
        Assert.True(flow.Keep());
        Assert.False(flow.AutoStarted);
        for (int s = 15; s < 40; s++) Assert.Empty(flow.Step(T0.AddSeconds(s), null!, true, false, true));
        Assert.False(flow.Keep());
    }

    [Fact]
    public void ResetSkipsTheCallStillPresent()
    {
        var call = Found(Zoom)!;
        var flow = Recording(call);
        // Reset clears AutoStarted and treats the call still present as already handled.
        flow.Reset(call);
        Assert.False(flow.AutoStarted);
        for (int s = 20; s < 40; s++) Assert.Empty(flow.Step(T0.AddSeconds(s), call, false, false, true));
    }
}
