/*
 * Exercises SessionLink's audio socket against a stub site. Frames sent before the site is ready
 * are held in a PreRoll; once "ready" arrives they are announced with a preroll message and sent
 * ahead of live frames. The Ended, Warning and Control events all go into one list, under a lock
 * because they can fire off the test thread. Also covers the site's close reason, an unreachable
 * address, and Api's error answers.
 */
using Evnenex.App;
using Evnenex.Core;
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Jobs 1 and 5: the session's audio socket, with the pre-roll going first once the site is ready.
public class AudioSocketTests
{
    /// <summary>
    /// Records every event as a prefixed line in arrival order; tests compare against it or wait on
    /// its count.
    /// </summary>
    static (SessionLink Link, List<string> Said) Linked(Site site, PreRoll preRoll)
    {
        var link = new SessionLink(Address(site), null, preRoll);
        var said = new List<string>();
        link.Ended += why => { lock (said) said.Add("ended: " + why); };
        link.Warning += text => { lock (said) said.Add("warning: " + text); };
        link.Control += type => { lock (said) said.Add("control: " + type); };
        return (link, said);
    }

    /// <summary>
    /// The text form of a binary frame as the stub site records it, matching the "bin:" entries in
    /// Received.
    /// </summary>
    static string Bin(byte[] b) => "bin:" + Convert.ToBase64String(b);

    [Fact]
    public void PreRollGoesFirstOnceReadyAndLiveAudioFollows()
    {
        using var site = new Site();
        var preRoll = new PreRoll();
        var (link, said) = Linked(site, preRoll);
        byte[] early = [1, 2, 3, 4], live = [5, 6];
        // The link zeroes pre-roll audio once it has gone out; on a slow machine the live frame
        // may still land in the pre-roll.
        var (sentEarly, sentLive) = (Bin(early), Bin(live));
        // The timestamp three seconds in the past comes back as agoMs in the announcement, which
        // is checked to fall between 3000 and 10000.
        link.Send(early, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 3000);
        link.Start();
        Until(() => site.Connected("audio"));
        Thread.Sleep(200);
        // Nothing goes out before ready while the four bytes are held, and they count as 4 /
        // 48000.0 seconds.
        Assert.Empty(site.Received["audio"]);
        Assert.Equal(4 / 48000.0, preRoll.Seconds);

        site.Send("audio", """{"type":"ready"}""").Wait();
        // After ready, the announcement and the early frame are the first two messages.
        Until(() => site.Received["audio"].Count == 2);
        Thread.Sleep(600);
        link.Send(live, 0);
        site.Send("audio", """{"type":"pause"}""").Wait();
        site.Send("audio", """{"type":"resume"}""").Wait();
        site.Send("audio", """{"type":"warning","text":"Recording stops in 5 minutes."}""").Wait();
        Until(() => said.Count == 3);
        link.Finish();
        Until(() => site.Received["audio"].Contains("close"));

        var got = site.Received["audio"].ToList();
        var announced = Json.Obj(got[0])!;
        Assert.Equal(("preroll", 1), (Json.Str(announced["type"]), Json.Int(announced["seconds"])));
        Assert.InRange(Json.Int(announced["agoMs"])!.Value, 3000, 10000);
        // Finish sends endStream ahead of the socket's close.
        Assert.Equal([sentEarly, sentLive, """{"type":"endStream"}""", "close"], got[1..]);
        Assert.Equal(["control: pause", "control: resume", "warning: Recording stops in 5 minutes."], said);
        // Once drained, the pre-roll is empty and the early buffer has been zeroed in place.
        Assert.Equal(0, preRoll.Seconds);
        Assert.All(early, b => Assert.Equal(0, b));
    }

    [Fact]
    public void APreRollThatCannotBeSentNoLongerHoldsBackLiveAudio()
    {
        using var site = new Site();
        var preRoll = new PreRoll();
        var (link, said) = Linked(site, preRoll);
        link.Send([1, 2], 0);
        link.Send([3, 4], 0);
        link.Start();
        Until(() => site.Connected("audio"));
        // The site closes while the pre-roll is going out, so its second batch cannot be sent.
        site.Send("audio", """{"type":"ready"}""").Wait();
        site.Close("audio", "Stopped from the page").Wait();
        Until(() => said.Count == 1);
        // Once the failed drain has ended, a new frame no longer waits in the pre-roll.
        Until(() =>
        {
            // Each try discards whatever is held and sends one frame; the loop ends once that
            // frame goes past the pre-roll instead of into it.
            preRoll.Discard();
            link.Send([5, 6], 0);
            return preRoll.Seconds == 0;
        });
    }

    [Fact]
    public void TheSitesCloseReasonEndsTheSession()
    {
        using var site = new Site();
        var (link, said) = Linked(site, new PreRoll());
        link.Start();
        Until(() => site.Connected("audio"));
        site.Close("audio", "Stopped from the page").Wait();
        Until(() => said.Count == 1);
        Thread.Sleep(200);
        // The pause before checking shows the close yields exactly one Ended event carrying the
        // site's reason.
        Assert.Equal(["ended: Stopped from the page"], said);
    }

    [Fact]
    public void ASiteThatCannotBeReachedEndsTheSession()
    {
        using var site = new Site();
        // Port 1 on loopback serves as an address nothing answers on.
        var address = Address(site) with { AudioSocket = new Uri("ws://127.0.0.1:1/api/live/x/audio") };
        var link = new SessionLink(address, null, new PreRoll());
        var ended = new List<string>();
        link.Ended += ended.Add;
        link.Start();
        Until(() => ended.Count == 1);
        Assert.Equal(["Could not reach the site."], ended);
    }
}

// The site's front door: its error answers as sentences.
public class ApiTests
{
    [Fact]
    public void ErrorAnswersBecomeSentences()
    {
        using var site = new Site();
        site.Answer("GET", "/html", 502, "<html><body>Bad gateway</body></html>");
        site.Answer("GET", "/plain", 409, " That name is taken. ");
        site.Answer("GET", "/ok", 200, """{"a":1}""");
        var api = new Api(site.Url, "claim1");
        // An HTML body becomes "The site answered" with the status, a plain body is trimmed into
        // the message, and a refused connection gets its own sentence.
        Assert.Equal("The site answered 502.", Assert.Throws<ApiError>(() => api.Call("GET", "/html").GetAwaiter().GetResult()).Message);
        Assert.Equal("That name is taken.", Assert.Throws<ApiError>(() => api.Call("GET", "/plain").GetAwaiter().GetResult()).Message);
        Assert.Equal(1, Json.Int(api.Call("GET", "/ok").Result["a"]));
        Assert.Equal("Could not reach the site.",
            Assert.Throws<ApiError>(() => new Api("http://127.0.0.1:1", null).Call("GET", "/").GetAwaiter().GetResult()).Message);
    }
}
