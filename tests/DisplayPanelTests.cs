/*
 * Opens a display's panel model from the store against a stub site that serves numbered revision
 * files under the session's display folder. Take feeds the displays map, DisplayModel returns the
 * panel, SetOpen starts the fetch of the current revision, and Go moves between revisions. The
 * tests check aliasing, unread state, an answer that arrives late, and failed fetches.
 */
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Job 9: a display panel's model, as the window opens it from the store.
public class DisplayPanelTests
{
    [Fact]
    public void AnOpenDisplayFetchesItsRevisionsAndShowsThemAliased()
    {
        using var site = new Site();
        var folder = $"/r/{Token}/displays/L1/";
        site.Answer("GET", folder + "2.json", 200, """{"title":"Speaker A's notes","turn":3,"blocks":[{"kind":"text","paragraphs":["Speaker A spoke"]}]}""");
        site.Answer("GET", folder + "1.json", 200, """{"title":"First notes","blocks":[]}""");
        var store = Store(site);
        store.Take("", """{"aliases":{"Speaker A":"Ana"},"displays":{"L1":{"agent":"Skeptic","title":"Notes","rev":2}}}""");
        // Revision 2 has not been shown yet, so it counts as unread until the open panel displays
        // it.
        Assert.True(store.Unread("L1"));

        var m = store.DisplayModel("L1")!;
        m.SetOpen(true);
        Until(() => m.Display != null);
        // The aliases map replaces "Speaker A" in both the title and the paragraphs.
        Assert.Equal("Ana's notes", m.Display!.Title);
        Assert.Equal("Ana spoke", m.Display.Blocks[0].Paragraphs[0]);
        Assert.Equal("turn 3", m.Updated);
        Assert.False(store.Unread("L1"));
        Assert.Equal(new Uri(site.Url + folder), m.Folder);

        m.Go(1);
        Until(() => m.Display!.Title == "First notes");
        Assert.False(m.ViewingLatest);
        // An id missing from the displays map gives no model.
        Assert.Null(store.DisplayModel("L9"));
    }

    [Fact]
    public void AnEarlierFetchDoesNotReplaceACachedRevisionShownSince()
    {
        using var site = new Site();
        var folder = $"/r/{Token}/displays/L1/";
        site.Answer("GET", folder + "2.json", 200, """{"title":"Second","blocks":[]}""");
        site.Answer("GET", folder + "1.json", 200, """{"title":"First","blocks":[]}""");
        var store = Store(site);
        store.Take("", """{"displays":{"L1":{"agent":"Skeptic","rev":2}}}""");
        var m = store.DisplayModel("L1")!;
        m.SetOpen(true);
        Until(() => m.Display != null);
        var changes = 0;
        // Counting starts here, so the four changes come only from the two Go calls.
        m.Changed += () => Interlocked.Increment(ref changes);

        // Back to the first revision, then forward to the cached second before the first arrives.
        m.Go(1);
        m.Go(2);
        Until(() => changes == 4);
        // The answer for revision 1 arrives after revision 2 is shown from cache, and does not
        // replace it.
        Assert.Equal((2, "Second"), (m.Rev, m.Display!.Title));
    }

    [Fact]
    public void AFetchThatFailsIsShownAsFailed()
    {
        using var site = new Site();
        site.Answer("GET", $"/r/{Token}/displays/L1/1.json", 500, "");
        site.Answer("GET", $"/r/{Token}/displays/L1/2.json", 200, "not json");
        var store = Store(site);
        store.Take("", """{"displays":{"L1":{"agent":"Skeptic","rev":1}}}""");
        var m = store.DisplayModel("L1")!;
        m.SetOpen(true);
        // A 500 leaves the panel failed with nothing displayed.
        Until(() => m.Failed);
        Assert.Null(m.Display);

        // The next revision arrives while it is open, and cannot be read either.
        store.Take("", """{"displays":{"L1":{"agent":"Skeptic","rev":2}}}""");
        Until(() => site.To("GET", $"/r/{Token}/displays/L1/2.json").Length == 1);
        Thread.Sleep(200);
        Assert.True(m.Failed);
        // The unreadable second revision keeps the panel failed while Rev still advances to 2.
        Assert.Equal(2, m.Rev);
    }
}
