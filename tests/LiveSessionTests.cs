/*
 * Drives a SessionStore against the Site test server. After Start, the store dials the events
 * stream, and each test pushes frames through the site and polls until the store shows the
 * expected state. Frames come in order: a snapshot under an empty event name, a sync giving the
 * starting patch number, then turns, numbered patches and status. Close ends each store once the
 * test is done with it.
 */
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Job 8: the live session window's store, fed by the site's event stream.
public class LiveSessionTests
{
    const string Snapshot = """
        {"aliases":{"Speaker A":"Ana"},"turns":[{"t":1,"speaker":"Speaker A","start":1000,"text":"Hello"}],
         "research":[{"id":"r1","kind":"fact","headline":"Speaker A is right"}],
         "report":{"sections":[{"id":"summary","items":[{"text":"They met."}]}]},
         "displays":{"L1":{"agent":"Skeptic","title":"Depth","rev":1}}}
        """;

    [Fact]
    public void TheStreamsFramesReachTheStore()
    {
        using var site = new Site();
        var store = Store(site);
        int changes = 0;
        store.Changed += () => Interlocked.Increment(ref changes);
        store.Start();
        Until(() => site.Dials == 1);
        site.Push("", Snapshot);
        site.Push("sync", """{"patchSeq":1}""");
        site.Push("turn", """{"t":2,"speaker":"Ben","start":4000,"text":"Hi"}""");
        site.Push("patch", """{"patchSeq":2,"set":{"displays":{"L1":{"agent":"Skeptic","title":"Depth","rev":2}},"busy":{"L1":{"since":"s"}}}}""");
        site.Push("status", """{"state":"listening","notice":"All sides heard"}""");
        // Status is the last frame pushed, so waiting on it relies on frames being handled in
        // order; the asserts after it need no further waits.
        Until(() => store.StatusState == "listening");

        Assert.Equal(["Hello", "Hi"], store.Turns.Select(t => t.Text));
        // The card's headline has the snapshot's alias map applied. BusyLine names the agent of
        // display L1, whose busy entry the patch set.
        Assert.Equal("Ana is right", store.Cards.Single().Headline);
        Assert.Equal("They met.", store.Summary.Sections.Single().Items.Single());
        Assert.Equal(2, store.Displays.Single().Rev);
        Assert.Equal("Skeptic working…", store.BusyLine);
        Assert.Equal("All sides heard", store.StatusNotice);
        Assert.True(changes >= 5);
        store.Close();
    }

    [Fact]
    public void APatchThatSkipsANumberDialsAgainAndAFinishedFrameEndsTheStream()
    {
        using var site = new Site();
        var store = Store(site);
        store.Start();
        Until(() => site.Dials == 1);
        site.Push("", Snapshot);
        site.Push("sync", """{"patchSeq":1}""");
        // Patch 3 follows sync 1 and skips 2, so it is not applied and the store dials again; the
        // old turn stays.
        site.Push("patch", """{"patchSeq":3,"set":{"turns":[]}}""");
        Until(() => site.Dials == 2);
        Assert.Equal(["Hello"], store.Turns.Select(t => t.Text));

        site.Push("", """{"finished":true}""");
        Until(() => store.Finished);
        // After a finished frame, a dropped stream is not redialled within 1.5 s, and the store
        // still reports itself connected.
        site.DropStreams();
        Thread.Sleep(1500);
        Assert.Equal(2, site.Dials);
        Assert.True(store.Connected);
        store.Close();
    }

    [Fact]
    public void ADroppedStreamShowsReconnectingAndDialsAgain()
    {
        using var site = new Site();
        var store = Store(site);
        var seen = new List<bool>();
        // Records Connected only when it differs from the last value recorded, so the list holds
        // transitions.
        store.Changed += () => { lock (seen) if (seen.Count == 0 || seen[^1] != store.Connected) seen.Add(store.Connected); };
        store.Start();
        Until(() => site.Dials == 1);
        site.DropStreams();
        Until(() => site.Dials == 2);
        Until(() => store.Connected);
        // Leading true values from the first connection are skipped, which leaves the drop and
        // then the reconnection.
        lock (seen) Assert.Equal([false, true], seen.SkipWhile(c => c));
        store.Close();
    }

    [Fact]
    public void AStreamThatIsGoneIsNotDialledAgain()
    {
        using var site = new Site();
        // A 404 on the events path marks the stream as gone; only one request after 1.5 s shows
        // that no redial followed.
        site.Answer("GET", $"/api/live/{Token}/events", 404, "");
        var store = Store(site);
        store.Start();
        Until(() => site.Requests.Count == 1);
        Thread.Sleep(1500);
        Assert.Single(site.Requests);
    }
}
