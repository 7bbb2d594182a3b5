/*
 * Helpers that build the App's session objects against a running Site and wait for asynchronous
 * results; Store combines the address, claim and ownership into a SessionStore whose only allowed
 * origin is the site's own URL.
 */
using System.Diagnostics;
using Evnenex.App;
using Evnenex.Core;
using Evnenex.Stubs;

namespace Evnenex.Tests;

// The App's headless classes joined to the stand-in site as the program joins them.
static class Sites
{
    public const string Token = "abcdefghijklmnopqrst";

    /// <summary>
    /// Replacing "http" with "ws" also turns https into wss, so the socket addresses follow the
    /// site's scheme.
    /// </summary>
    public static SessionAddress Address(Site site) => new(new Uri($"{site.Url}/r/{Token}"), site.Url, Token,
        new Uri($"{site.Url.Replace("http", "ws")}/api/live/{Token}/audio"), new Uri($"{site.Url.Replace("http", "ws")}/api/live/{Token}/screen"));

    /// <summary>
    /// The account is passed with the null-forgiving operator, so a store built without one gets
    /// null.
    /// </summary>
    public static SessionStore Store(Site site, string? claim = "claim1", string? account = null, bool owned = false) =>
        new(new SessionInfo { Address = Address(site), Claim = claim, Owned = owned, Started = DateTime.Now }, account!, [site.Url]);

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException once ms (5 s by default) pass without the
    /// condition holding.
    /// </summary>
    public static void Until(Func<bool> done, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > ms) throw new TimeoutException("the condition never held");
            Thread.Sleep(20);
        }
    }

    public static Site.Request[] To(this Site site, string method, string path) =>
        site.Requests.Where(r => r.Method == method && r.Path == path).ToArray();
}
