/*
 * Covers the start flow. StartAnswer.Parse reads the site's HTTP status and body, and
 * SessionAddress.Parse checks the returned page against the allowed origins and derives the socket
 * addresses. ForBrowser adds the claim, and FromAttachLink pulls a page out of a custom-scheme
 * link.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Jobs 1 and 3: the site's answer to a start, the session's address, and the attach link.
public class StartTests
{
    const string Site = "https://app.host-a.example";
    const string Token = "abcdefghijklmnopqrst";
    static readonly List<string> Origins = Wire.Origins();

    [Fact]
    public void AStartAnswerLeadsToTheSessionsSockets()
    {
        // Only status 201 counts as created; the page is the relative url resolved against the
        // site, and keep.video sets KeepVideo.
        var answer = StartAnswer.Parse(201, $$$"""{"url":"/r/{{{Token}}}","claim":"c1","keep":{"video":true}}""", Site);
        Assert.Null(answer.Error);
        Assert.Equal("c1", answer.Claim);
        Assert.True(answer.KeepVideo);

        var address = SessionAddress.Parse(answer.Page, Origins)!;
        Assert.Equal(Site, address.Site);
        Assert.Equal(Token, address.Token);
        Assert.Equal(new Uri($"wss://app.host-a.example/api/live/{Token}/audio"), address.AudioSocket);
        Assert.Equal(new Uri($"wss://app.host-a.example/api/live/{Token}/screen"), address.ScreenSocket);
        // The claim is carried in the fragment; with no claim the page is returned unchanged.
        Assert.Equal($"{Site}/r/{Token}#claim=c1", address.ForBrowser("c1").AbsoluteUri);
        Assert.Equal(answer.Page, address.ForBrowser(null));
    }

    [Fact]
    public void AStartThatFailsGivesAnError()
    {
        // The error is the trimmed body, and status 0 means no answer and names the host.
        var refused = StartAnswer.Parse(500, " busy ", Site);
        Assert.Null(refused.Page);
        Assert.Equal("busy", refused.Error);
        // A 200 is not a created session either.
        Assert.Null(StartAnswer.Parse(200, $$"""{"url":"/r/{{Token}}"}""", Site).Page);
        Assert.Equal("no answer from app.host-a.example", StartAnswer.Parse(0, "", Site).Error);
        // An empty claim reads as null and a missing keep object as false.
        var bare = StartAnswer.Parse(201, $$"""{"url":"/r/{{Token}}","claim":""}""", Site);
        Assert.Null(bare.Claim);
        Assert.False(bare.KeepVideo);
    }

    /// <summary>
    /// Each page is refused: wrong scheme, an explicit port, a host that only begins with the
    /// allowed one, an uppercase letter or digit in the token, or a path other than /r/.
    /// </summary>
    [Theory]
    [InlineData("http://app.host-a.example/r/abcdefghijklmnopqrst")]
    [InlineData("https://app.host-a.example:8443/r/abcdefghijklmnopqrst")]
    [InlineData("https://app.host-a.example.evil.example/r/abcdefghijklmnopqrst")]
    [InlineData("https://app.host-a.example/r/ABCDEFGHIJKLMNOPQRST")]
    [InlineData("https://app.host-a.example/r/abcdefghijklmnopqrs1")]
    [InlineData("https://app.host-a.example/s/abcdefghijklmnopqrst")]
    public void OnlyOurOwnSessionAddressesParse(string page) =>
        Assert.Null(SessionAddress.Parse(new Uri(page), Origins));

    [Fact]
    public void AnAttachLinkCarriesTheSessionPage()
    {
        // The last session parameter wins over the earlier "bad" one, and a trailing slash on the
        // page is kept.
        var link = "evnenex-audio://attach?x=1&session=bad&session=" + Uri.EscapeDataString($"https://app.host-b.example/r/{Token}/");
        var page = SessionAddress.FromAttachLink(link);
        Assert.Equal(new Uri($"https://app.host-b.example/r/{Token}/"), page);
        Assert.Equal("https://app.host-b.example", SessionAddress.Parse(page, Origins)!.Site);

        // A link is refused unless it uses the app's scheme with host attach and carries a session
        // parameter; null is refused too.
        Assert.Null(SessionAddress.FromAttachLink("evnenex-audio://open?session=" + Uri.EscapeDataString(Site)));
        Assert.Null(SessionAddress.FromAttachLink("https://attach?session=" + Uri.EscapeDataString(Site)));
        Assert.Null(SessionAddress.FromAttachLink("evnenex-audio://attach?other=1"));
        Assert.Null(SessionAddress.FromAttachLink(null));
    }

    /// <summary>
    /// The title joins the call name, a middle dot, the short weekday, the day and month, and the
    /// 24-hour time.
    /// </summary>
    [Fact]
    public void TheTitleNamesTheCallAndTheTime() =>
        Assert.Equal("Zoom call · Sat 21 Jun, 19:04", Wire.Title("Zoom call", new DateTime(2025, 6, 21, 19, 4, 0)));
}
