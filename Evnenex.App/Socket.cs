using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace Evnenex.App;

/// <summary>
/// A websocket to the site. What goes out waits in one queue and leaves in order, so a sender
/// never blocks; what the site sends as text is raised as Text. Closed fires once, unless this
/// side finished the socket itself.
/// </summary>
public sealed class Socket(Uri url, SynchronizationContext? ui)
{
    readonly ClientWebSocket ws = new();
    readonly Channel<(byte[] Data, WebSocketMessageType Type, TaskCompletionSource? Sent)> outbox =
        Channel.CreateUnbounded<(byte[], WebSocketMessageType, TaskCompletionSource?)>(new() { SingleReader = true });
    volatile bool finishing;
    int closed;

    public event Action<string>? Closed, Text;

    public void Start() => _ = Run();

    /// <summary>Live audio: dropped while the socket is not open.</summary>
    public void SendAudio(byte[] frame)
    {
        if (ws.State == WebSocketState.Open) outbox.Writer.TryWrite((frame, WebSocketMessageType.Binary, null));
    }

    /// <summary>Audio that completes once it has been sent, or faults when it could not be.</summary>
    public Task SendAudioReliable(byte[] frame)
    {
        if (ws.State != WebSocketState.Open) return Task.FromException(new WebSocketException("the socket is not open"));
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!outbox.Writer.TryWrite((frame, WebSocketMessageType.Binary, sent))) sent.TrySetException(new WebSocketException("the socket is finished"));
        return sent.Task;
    }

    public void SendText(string text) => outbox.Writer.TryWrite((Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, null));

    /// <summary>Sends <paramref name="last"/> behind everything queued, then closes normally.</summary>
    public void Finish(string last)
    {
        finishing = true;
        SendText(last);
        outbox.Writer.TryComplete();
    }

    async Task Run()
    {
        try
        {
            // The device key goes with the request as Api sends it.
            if (Settings.DeviceKey is { } key) ws.Options.SetRequestHeader("Authorization", "Bearer " + key);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await ws.ConnectAsync(url, cts.Token);
        }
        catch (Exception)
        {
            Close("Could not reach the site.");
            return;
        }
        _ = Pump();
        var buf = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // The site's own words say why, such as "Stopped from the page" or a limit.
                    Close(ws.CloseStatusDescription is { Length: > 0 } why ? why : "The site closed the connection.");
                    return;
                }
                if (r.MessageType != WebSocketMessageType.Text) continue;
                message.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                Raise(Text, text);
            }
        }
        catch (Exception)
        {
            Close("The connection to the site dropped.");
        }
    }

    async Task Pump()
    {
        await foreach (var (data, type, sent) in outbox.Reader.ReadAllAsync())
        {
            try
            {
                await ws.SendAsync(data, type, true, CancellationToken.None);
                sent?.TrySetResult();
            }
            catch (Exception e)
            {
                sent?.TrySetException(e);
            }
        }
        // The queue ends with Finish, or when the site has closed: the close handshake follows.
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
        catch (Exception) { }
    }

    void Close(string why)
    {
        outbox.Writer.TryComplete();
        if (finishing || Interlocked.Exchange(ref closed, 1) == 1) return;
        Raise(Closed, why);
    }

    void Raise(Action<string>? handler, string s)
    {
        if (handler == null) return;
        if (ui != null) ui.Post(_ => handler(s), null);
        else handler(s);
    }
}
