/*
 * Collects the owner's speaking and not-speaking changes and posts them as one batch to the
 * session's mic-speech endpoint about two seconds after the first change of each batch. Add queues
 * events under the shared lock and schedules at most one delayed Flush at a time. Flush takes the
 * queued events under the same lock and posts them outside it. Only the first failed delivery is
 * logged.
 */
using System.Text.Json.Nodes;
using Evnenex.Core;

namespace Evnenex.App;

public sealed class OwnerSpeechSender
{
    string? token;
    string name;
    readonly Api api;
    readonly object gate = new();
    readonly List<JsonObject> pending = [];
    bool scheduled, warned;

    public OwnerSpeechSender(string site, string token, string? claim, string name)
    {
        this.token = token;
        this.name = name;
        api = new Api(site, claim);
    }

    public void Add(bool speaking, DateTime atUtc)
    {
        lock (gate)
        {
            pending.Add(new JsonObject { ["name"] = name, ["at"] = new DateTimeOffset(atUtc, TimeSpan.Zero).ToUnixTimeMilliseconds(), ["speaking"] = speaking });
            // Only the Add that finds no flush pending schedules the two-second delay, so later
            // events within that window join the same POST.
            if (scheduled) { return; }
            scheduled = true;
        }
        Task.Delay(2000).ContinueWith(_ => { lock (gate) { scheduled = false; } Flush(); });
    }

    public async void Flush()
    {
        JsonArray events;
        lock (gate)
        {
            if (pending.Count == 0) { return; }
            // The events are copied before the list is cleared, so events added during the POST go
            // into the next batch.
            events = new JsonArray(pending.Cast<JsonNode?>().ToArray());
            pending.Clear();
        }
        try
        {
            await api.Call("POST", $"/api/live/{token}/mic-speech", new JsonObject { ["events"] = events }, 10);
        }
        catch (Exception e)
        {
            bool first;
            // warned is only ever set to true here, so later failures are not logged.
            lock (gate) { first = !warned; warned = true; }
            if (first) { Log.Write("owner voice: not delivered: " + e.Message); }
        }
    }
}
