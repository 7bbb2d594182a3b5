/*
 * Holds one session's address, claim, ownership and start time. Writing is allowed with a claim or
 * when the session is owned.
 */
using Evnenex.Core;

namespace Evnenex.App;

public sealed class SessionInfo
{
    public required SessionAddress Address;
    public string? Claim;
    public bool Owned;
    public DateTime Started;
    public bool CanWrite => Claim != null || Owned;
    public string Site => Address.Site;
    public string Token => Address.Token;
}
