/*
 * Checks the two helpers behind the email box: DefaultEmail picks what the box first holds from
 * ownership, the account address, two flags and any address already given, and Plausible screens
 * what was typed.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 11: where the notes are emailed.
public class EmailTests
{
    [Fact]
    public void TheBoxStartsWithTheAccountOnlyForAnOwnedUntouchedSession()
    {
        // Only an owned session with a non-empty account address and both flags false starts with
        // the account; an address already given wins over the account, as the last assert shows.
        Assert.Equal("ana@x.example", Keeping.DefaultEmail(true, "ana@x.example", false, null, false));
        Assert.Null(Keeping.DefaultEmail(false, "ana@x.example", false, null, false));
        Assert.Null(Keeping.DefaultEmail(true, "", false, null, false));
        Assert.Null(Keeping.DefaultEmail(true, "ana@x.example", true, null, false));
        Assert.Null(Keeping.DefaultEmail(true, "ana@x.example", false, null, true));
        Assert.Equal("b@x.example", Keeping.DefaultEmail(true, "ana@x.example", false, "b@x.example", false));
    }

    [Fact]
    public void OnlyPlausibleAddressesAreTaken()
    {
        // Surrounding spaces are tolerated, but a host without a dot, a missing at sign or a space
        // inside the address is refused.
        Assert.True(Keeping.Plausible(" ana@x.example "));
        Assert.False(Keeping.Plausible("ana@x"));
        Assert.False(Keeping.Plausible("ana.x.example"));
        Assert.False(Keeping.Plausible("ana @x.example"));
    }
}
