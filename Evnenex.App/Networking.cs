using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnenex.Core;

namespace Evnenex.App;

/// The site's front door. Every request carries the device key when there is one and, when
/// a claim key was given, that too.
public sealed class Api(string site, string? claim) {
    /// <summary>
    /// One client is shared by every call and stream. Redirects are not followed, so a 3xx response
    /// is not a success.
    /// </summary>
    public static readonly HttpClient Http = new(
        new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<JsonObject> Call(string method, string path, JsonNode? body = null, int timeoutSeconds = 30) {
        using var req = new HttpRequestMessage(new HttpMethod(method), site + path);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (Settings.DeviceKey is { } key) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (claim is not null) req.Headers.Add("X-Evnenex-Claim-Key", claim);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // SendAsync buffers the whole body by default, so this limit covers both sending and
        // reading the reply.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        HttpResponseMessage resp;
        // A timeout surfaces as TaskCanceledException, so it gets the same message as a failed
        // connection.
        try { resp = await Http.SendAsync(req, cts.Token); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            { throw new ApiError("Could not reach the site."); }
        using (resp) {
            var text = (await resp.Content.ReadAsStringAsync()).Trim();
            // An empty or HTML body is replaced by the code, as in "The site answered 502."; any
            // other body is shown as it stands.
            if (!resp.IsSuccessStatusCode)
                throw new ApiError(text.Length == 0 || text.StartsWith('<')
                    ? $"The site answered {(int)resp.StatusCode}." : text);
            return Json.Obj(text);
        }
    }
}

/// One display stream over `text/event-stream`: holds the connection, calls back once per
/// event, and redials after a drop with an increasing wait. A frame without an event type
/// whose data carries `finished` ends the stream after it is passed on, and a 404 means the
/// stream is gone for good.
public sealed class SseClient(Uri url) {
    private CancellationTokenSource? _cts;
    private int _generation;    // a run that sees a newer generation stops
    private bool _stopped, _done;
    private double _delay = 1;
    public event Action<string, string>? Event;    // (event type, data)
    public event Action<bool>? Connection;

    /// <summary>
    /// Bumping the generation makes any earlier run exit at its next check.
    /// </summary>
    public void Start() { _stopped = false; Run(++_generation); }
    public void Stop() { _stopped = true; _cts?.Cancel(); }

    /// Redials at once, skipping the accumulated wait. The old connection is cancelled rather
    /// than left to time out.
    public void Restart() {
        // A 404 or a finished frame is final, and a restart does not revive the stream.
        if (_stopped || _done) return;
        _cts?.Cancel();
        Run(++_generation);
    }

    private async Task Run(int g) {
        while (!_stopped && !_done && g == _generation) {
            // Each dial gets its own source, so Stop and Restart cancel only the current
            // connection.
            var cts = _cts = new CancellationTokenSource();
            var parser = new SseParser();
            try {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                using var resp = await Api.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (resp.StatusCode == HttpStatusCode.NotFound) { _done = true; break; }    // gone: redialling won't bring it back
                if (resp.IsSuccessStatusCode) {
                    // The wait resets only after a successful answer. Any other failing status
                    // falls through to a redial.
                    _delay = 1;
                    Connection?.Invoke(true);
                    using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
                    var buf = new byte[16 * 1024];
                    while (g == _generation && !_done) {
                        // No frame in ninety seconds is a dead socket, not a quiet page.
                        // Without this ReadAsync never returns and the client never redials.
                        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                        idle.CancelAfter(TimeSpan.FromSeconds(90));
                        var n = await stream.ReadAsync(buf, idle.Token);
                        // Zero bytes means the server closed the stream, which leads to a redial.
                        if (n == 0 || g != _generation) break;
                        foreach (var (type, data) in parser.Feed(buf.AsSpan(0, n))) {
                            // The frame is still passed on. The stream is then closed and the outer
                            // loop exits instead of redialling.
                            if (type.Length == 0 && data.Contains("\"finished\"")) _done = true;
                            Event?.Invoke(type, data);
                        }
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException) { }
            // A stopped, finished or superseded run neither reports a drop nor waits.
            if (_stopped || _done || g != _generation) break;
            Connection?.Invoke(false);
            await Task.Delay(TimeSpan.FromSeconds(_delay));
            // Waits run 1, 2, 4, 8, then 15 seconds for every later drop.
            _delay = Math.Min(_delay * 2, 15);
        }
    }
}

/// A display and the revision being viewed, fetched from the site's file addresses and
/// cached per revision.
public sealed class DisplayModel {
    private string _site, _token;
    private IReadOnlyList<string> _origins;
    private readonly Dictionary<int, Display> _cache = [];
    private Display? raw;
    private string aliasKey = "";
    private Func<string, string> nm = t => t;
    /// Sets the names shown in the display; a key already in use changes nothing.
    public void SetAliases(string key, Func<string, string> f) {
        if (key == aliasKey) return;
        aliasKey = key;
        nm = f;
        if (raw is null) return;
        // raw stays unaliased, so a new alias set is applied to the original names and not stacked
        // on the old ones.
        Display = raw.Aliased(nm);
        Changed?.Invoke();
    }
    private bool open;
    private int generation;
    private int displayRev;

    public DisplayModel(DisplayMeta meta, string site, string token, IReadOnlyList<string> origins) {
        (_site, _token, _origins) = (site, token, origins);
        Meta = meta;
        Rev = meta.Rev;
    }

    public DisplayMeta Meta { get; private set; }
    public int Rev { get; private set; }
    public Display? Display { get; private set; }

    /// Called with the newest revision when it is shown.
    public Action<int> OnSeen = _ => { };
    public bool Failed { get; private set; }
    public bool Removed { get; set; }
    public event Action? Changed;

    public bool ViewingLatest => Rev == Meta.Rev;

    /// The folder that holds the file of the revision being viewed.
    public Uri? Folder {
        get {
            var u = Core.Display.FileUrl(_site, _token, Meta.Id, Rev, _origins);
            // Resolving "./" drops the file name: a file address ending in /a/b.json gives /a/.
            return u is null ? null : new Uri(u, "./");
        }
    }

    /// Shown (fetch it, and mark the newest revision read) or hidden (let a further change count).
    public void SetOpen(bool on) {
        open = on;
        if (!on) return;
        if (ViewingLatest) OnSeen(Meta.Rev);
        if (Display is null || Rev != displayRev) Load(Rev);
    }

    /// The metadata a stream event reported. An open display that was on the latest revision
    /// moves on to the new one.
    public void Follow(DisplayMeta m) {
        // This is read before Meta changes, because ViewingLatest compares against Meta.Rev.
        var reopened = ViewingLatest;
        if (m == Meta) return;
        Meta = m;
        // A closed display, or one on an older revision, keeps its Rev and so stops viewing the
        // latest.
        if (reopened && open) {
            Rev = m.Rev;
            Load(m.Rev);
            OnSeen(m.Rev);
        }
        Changed?.Invoke();
    }

    public void Go(int r) {
        if (r < 1 || r > Meta.Rev) return;
        Rev = r;
        Load(r);
        if (r == Meta.Rev) OnSeen(r);
        Changed?.Invoke();
    }

    private async void Load(int r) {
        if (_cache.TryGetValue(r, out var cached)) {
            // A fetch still running for another revision must not replace this one.
            ++generation;
            raw = cached;
            Display = cached.Aliased(nm);
            displayRev = r;
            Failed = false;
            Changed?.Invoke();
            return;
        }
        var url = Core.Display.FileUrl(_site, _token, Meta.Id, r, _origins);
        if (url is null) { Failed = true; Changed?.Invoke(); return; }
        // Only the newest load updates what is shown. Earlier fetches still fill the cache.
        var g = ++generation;
        try {
            using var resp = await Api.Http.GetAsync(url);
            var d = resp.StatusCode == HttpStatusCode.OK
                ? Core.Display.Decode(await resp.Content.ReadAsStringAsync()) : null;
            // A non-200 answer or an undecodable body is handled by the catch below as a failure.
            if (d is null) throw new ApiError("");
            _cache[r] = d;
            if (g == generation) { raw = d; Display = d.Aliased(nm); displayRev = r; Failed = false; }
        }
        catch (Exception) { if (g == generation) Failed = true; }
        // This fires even when the fetch was superseded.
        Changed?.Invoke();
    }

    /// When the shown revision was updated and at which turn, whichever are known.
    public string Updated {
        get {
            if (Display is null) return "";
            var at = DateTimeOffset.TryParse(Display.At, out var d) ? d.ToLocalTime().ToString("t") : "";
            // Gives, for example, "updated 14:05 · turn 3". An unknown part is left out, and with
            // both unknown the result is "".
            return string.Join(" · ", new[] { at.Length > 0 ? "updated " + at : "",
                Display.Turn > 0 ? $"turn {Display.Turn}" : "" }.Where(s => s.Length > 0));
        }
    }
}

/// An agent a session could be started with.
public sealed record SessionAgent(string Id, string Name);
