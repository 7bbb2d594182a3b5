namespace Evnenex.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The pieces of a relay URL: <c>{origin}/r/{token}</c>.</summary>
public sealed record SessionAddress(Uri Page, string Site, string Token, Uri AudioSocket, Uri ScreenSocket) {
    /// <summary>Null means the link is not one we own. Checking suffixes instead
    /// would hand the session secret to anyone who owns a look-alike domain.</summary>
    public static SessionAddress? Parse(Uri? page, IReadOnlyList<string> origins) {
        // Only https on the default port is accepted, because the site string below drops the port
        // and would otherwise let any port on a listed host match.
        if (page is null || !page.IsAbsoluteUri || page.Scheme != "https" || !page.IsDefaultPort) {
            return null;
        }
        string site = "https://" + page.Host;
        if (!origins.Contains(site)) {
            return null;
        }
        // Empty segments are dropped, so "//r//abc" still yields token "abc"; any segments after
        // the token are ignored.
        string[] path = page.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (path.Length < 2 || path[0] != "r" || !Wire.IsToken(path[1])) {
            return null;
        }

        string token = path[1];
        return new SessionAddress(
            page, site, token,
            new Uri($"wss://{page.Host}/api/live/{token}/audio"),
            new Uri($"wss://{page.Host}/api/live/{token}/screen"));
    }

    /// <summary>The browser claims the capture the URL fragment hands it. A fragment
    /// never reaches a server, so the secret stays on the two machines.</summary>
    public Uri ForBrowser(string? claim) =>
        claim is null ? Page : new UriBuilder(Page) { Fragment = "claim=" + claim }.Uri;

    /// <summary>A handoff link carries the session socket in its query.</summary>
    public static Uri? FromAttachLink(string? link) {
        if (link is null || !Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != "evnenex-audio" || uri.Host != "attach") {
            return null;
        }

        // The first "session" pair holding an absolute URI wins; malformed pairs are skipped.
        foreach (string pair in uri.Query.TrimStart('?').Split('&')) {
            string[] kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0] == "session" && Uri.TryCreate(Uri.UnescapeDataString(kv[1]), UriKind.Absolute, out Uri? session)) {
                return session;
            }
        }
        return null;
    }
}

public sealed record StartAnswer(Uri? Page, string? Claim, bool KeepVideo, string? Error) {
    public static StartAnswer Parse(int status, string body, string site) {
        JsonNode? doc = Json.Obj(body);
        // Only 201 Created counts as success; any other status becomes an error answer.
        if (status == (int)HttpStatusCode.Created && doc is not null) {
            string? url = Json.Str(doc["url"]);
            if (url is { Length: > 0 } && Uri.TryCreate(new Uri(site + "/"), url, out Uri? page)) {
                string? claim = Json.Str(doc["claim"]);
                // An empty claim becomes null, so ForBrowser returns the bare page.
                return new StartAnswer(page, claim is { Length: > 0 } ? claim : null,
                    Json.Bool((doc["keep"] as JsonObject)?["video"]), null);
            }
        }
        // A blank body is replaced by the host name, so the error is never empty.
        return new StartAnswer(null, null, false,
            string.IsNullOrWhiteSpace(body) ? "no answer from " + new Uri(site).Host : body.Trim());
    }

    public static string Body(string title) => JsonSerializer.Serialize(new { title });
}
