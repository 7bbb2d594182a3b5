/*
 * Checks OwnerSpeechSender: edges added close together go to the mic-speech endpoint as one POST
 * carrying the claim key header, and a batch the site refuses is dropped rather than retried.
 */
using Evnenex.App;
using Evnenex.Core;
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Job 4: the owner's speech marks, gathered and sent to the site.
public class OwnerVoiceTests
{
    [Fact]
    public void SpeakingEventsGoOutTogether()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/live/{Token}/mic-speech", 200, "{}");
        var sender = new OwnerSpeechSender(site.Url, Token, "claim1", "Ana");
        var at = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
        sender.Add(true, at);
        sender.Add(false, at.AddSeconds(2.5));
        Until(() => site.Requests.Count == 1);
        // The pause gives any second request time to arrive before Single checks that there was
        // only one.
        Thread.Sleep(300);

        var post = site.To("POST", $"/api/live/{Token}/mic-speech").Single();
        Assert.Equal("claim1", post.Headers["X-Evnenex-Claim-Key"]);
        // Each event carries the name given to the sender, its time in Unix milliseconds (the
        // second one 2.5 s, or 2500 ms, later) and whether speaking began.
        Assert.Equal("""{"events":[{"name":"Ana","at":1767607200000,"speaking":true},{"name":"Ana","at":1767607202500,"speaking":false}]}""",
            Json.Obj(post.Body)!.ToJsonString());
    }

    [Fact]
    public void AFailedBatchIsNotSentAgain()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/live/{Token}/mic-speech", 500, "");
        var sender = new OwnerSpeechSender(site.Url, Token, null, "You");
        sender.Add(true, DateTime.UtcNow);
        sender.Flush();
        Until(() => site.Requests.Count == 1);
        // The second Flush has nothing left to send, and the 2.5 s wait shows that no retry
        // follows.
        sender.Flush();
        Thread.Sleep(2500);
        Assert.Single(site.Requests);
    }
}
