// A stand-in for the evnenex site, for the tests only: the site can't be had here and is not
// rebuilt. An HttpListener on 127.0.0.1 at a free port serves the routes the App calls. Each
// route answers with the status and body a test sets for it (404 until then); the events route
// streams the frames a test pushes; the audio and screen routes are websockets that keep what
// arrives and send what a test gives. Every request and websocket message is kept for the test.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace Evnenex.Stubs;

public sealed class Site : IDisposable
{
    public sealed record Request(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body);

    /// <summary>The site's address, as the App's origins and SessionInfo name it.</summary>
    public readonly string Url;
    public readonly ConcurrentQueue<Request> Requests = new();
    /// <summary>What reached a websocket route ("audio" or "screen"): text, or binary as base64 behind "bin:".</summary>
    public readonly ConcurrentDictionary<string, ConcurrentQueue<string>> Received = new();
    /// <summary>How many times the events route was dialled.</summary>
    public int Dials => dials;

    readonly HttpListener listener = new();
    readonly ConcurrentDictionary<string, (int Status, string Body)> answers = new();
    readonly ConcurrentDictionary<string, WebSocket> sockets = new();
    readonly List<HttpListenerResponse> streams = [];
    int dials;

    public Site()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Accept();
    }

    /// <summary>The answer to <paramref name="method"/> on <paramref name="path"/> from now on.</summary>
    public void Answer(string method, string path, int status, string body) => answers[method + " " + path] = (status, body);

    /// <summary>One server-sent event to every open events stream; an empty name writes no event line.</summary>
    public void Push(string ev, string data)
    {
        var lines = string.Concat(data.Split('\n').Select(l => $"data: {l.TrimEnd('\r')}\n"));
        var frame = Encoding.UTF8.GetBytes((ev.Length > 0 ? $"event: {ev}\n" : "") + lines + "\n");
        lock (streams)
            foreach (var s in streams.ToList())
                try { s.OutputStream.Write(frame); s.OutputStream.Flush(); }
                catch (Exception) { streams.Remove(s); }
    }

    /// <summary>Ends every open events stream, as a dropped connection would.</summary>
    public void DropStreams()
    {
        lock (streams)
        {
            foreach (var s in streams) s.Abort();
            streams.Clear();
        }
    }

    public Task Send(string route, string text) =>
        sockets[route].SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    public Task Close(string route, string why) =>
        sockets[route].CloseOutputAsync(WebSocketCloseStatus.NormalClosure, why, CancellationToken.None);

    public bool Connected(string route) => sockets.ContainsKey(route);

    async Task Accept()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Handle(ctx);
        }
    }

    async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        var headers = req.Headers.AllKeys.ToDictionary(k => k!, k => req.Headers[k]!, StringComparer.OrdinalIgnoreCase);
        if (req.IsWebSocketRequest)
        {
            Requests.Enqueue(new(req.HttpMethod, path, headers, ""));
            await Socket(ctx, path[(path.LastIndexOf('/') + 1)..]);
            return;
        }
        var body = await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync();
        Requests.Enqueue(new(req.HttpMethod, path, headers, body));
        var res = ctx.Response;
        if (answers.TryGetValue(req.HttpMethod + " " + path, out var a))
        {
            res.StatusCode = a.Status;
            var bytes = Encoding.UTF8.GetBytes(a.Body);
            await res.OutputStream.WriteAsync(bytes);
            res.Close();
        }
        else if (req.HttpMethod == "GET" && path.EndsWith("/events"))
        {
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            // A comment first, so the headers go out before any event does.
            await res.OutputStream.WriteAsync(": open\n\n"u8.ToArray());
            await res.OutputStream.FlushAsync();
            lock (streams) streams.Add(res);
            Interlocked.Increment(ref dials);
        }
        else
        {
            res.StatusCode = 404;
            res.Close();
        }
    }

    async Task Socket(HttpListenerContext ctx, string route)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var got = Received.GetOrAdd(route, _ => new());
        sockets[route] = ws;
        var buf = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    got.Enqueue("close");
                    if (ws.State == WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                message.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                got.Enqueue(r.MessageType == WebSocketMessageType.Text
                    ? Encoding.UTF8.GetString(message.ToArray())
                    : "bin:" + Convert.ToBase64String(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        DropStreams();
        listener.Close();
    }
}
