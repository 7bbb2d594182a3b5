/*
 * Tests PreRoll, which holds timed PCM batches up to a limit in seconds, and the announcement sent
 * for them. Seconds here equal bytes / 48000, so 24000 bytes are 0.5 s and 96000 bytes are 2.0 s.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 5: audio from the countdown waits, bounded, until the site is ready for it.
public class PreRollTests
{
    [Fact]
    public void TheOldestBatchesGoPastTheLimitAndDrainAllEmptiesIt()
    {
        var roll = new PreRoll(1);
        var first = Enumerable.Repeat((byte)7, 24000).ToArray();
        roll.Append(first, 1000);
        roll.Append(new byte[24000], 2000);
        // The third 0.5 s batch brings the total to 1.5 s, over the 1 s limit, so the oldest batch
        // is dropped and its bytes are zeroed.
        roll.Append(new byte[24000], 3000);
        Assert.Equal(1.0, roll.Seconds);
        Assert.Equal(2000, roll.FirstStartUtcMs);
        Assert.All(first, b => Assert.Equal(0, b));

        var all = roll.DrainAll();
        Assert.Equal([2000L, 3000L], all.Select(b => b.StartUtcMs));
        Assert.Equal(0, roll.Seconds);
        Assert.Null(roll.FirstStartUtcMs);
    }

    [Fact]
    public void TheNewestBatchStaysEvenOverTheLimitAndDiscardClearsIt()
    {
        var roll = new PreRoll(1);
        var big = Enumerable.Repeat((byte)7, 96000).ToArray();
        roll.Append(big, 5);
        // A lone batch is kept even at twice the limit, and Discard zeroes its bytes as well.
        Assert.Equal(2.0, roll.Seconds);
        roll.Discard();
        Assert.Equal(0, roll.Seconds);
        Assert.Empty(roll.DrainAll());
        Assert.All(big, b => Assert.Equal(0, b));
    }

    [Fact]
    public void TheAnnouncementIsWholeSecondsWithinItsBounds()
    {
        // Announce rounds up to whole seconds, with a floor of 1 and a cap of 300; the message
        // clamps a negative agoMs to 0.
        Assert.Equal(1, PreRoll.Announce(0));
        Assert.Equal(3, PreRoll.Announce(2.1));
        Assert.Equal(300, PreRoll.Announce(999));
        Assert.Equal("""{"type":"preroll","seconds":3,"agoMs":2500}""", Wire.PreRollMessage(3, 2500));
        Assert.Equal("""{"type":"preroll","seconds":3,"agoMs":0}""", Wire.PreRollMessage(3, -5));
    }
}
