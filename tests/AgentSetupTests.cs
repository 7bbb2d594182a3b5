/*
 * Drives the store's agent setup page against a stub site that answers canned JSON for each method
 * and path. Every test first opens setup through Opened, which stubs the three lists the page
 * loads and feeds displays naming one current agent and one departed one. The tests then add,
 * refuse, remove and design agents. They check both the request bodies the store sent and the
 * store's state afterwards.
 */
using Evnenex.App;
using Evnenex.Core;
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Job 13: adding, designing and removing a session's agents from the setup page.
public class AgentSetupTests
{
    /// <summary>
    /// The second member carries instructions and pace, so the add test can show that fields the
    /// list call returned are sent back unchanged in the PUT.
    /// </summary>
    const string Members = """{"agents":[{"id":"ziggy","name":"Ziggy"},{"id":"s1","name":"Skeptic","instructions":"Doubt it.","pace":"often"}]}""";

    static SessionStore Opened(Site site)
    {
        // perSession 2 is the cap the draft check compares against; the single starter is the
        // draft AnAgentIsAddedWithTheWholeList adds.
        site.Answer("GET", "/api/agents", 200, """{"perSession":2,"starters":[{"name":"Numbers check","instructions":"Check every number said."}]}""");
        site.Answer("GET", "/api/me/connected", 200, """{"servers":[{"id":"srv","name":"Tracker","status":"connected","tools":[{"name":"find"}]}]}""");
        site.Answer("GET", $"/api/runs/{Token}/agents", 200, Members);
        var store = Store(site, account: "ana@x.example");
        // L2 names an agent "Gone" that is not in Members, so once the member list loads its
        // display counts as removed, while L1's Skeptic does not.
        store.Take("", """{"displays":{"L1":{"agent":"Skeptic","rev":1},"L2":{"agent":"Gone","rev":1}}}""");
        store.OpenSetup();
        Assert.True(store.AgentSetup);
        // Setup loads in the background, so the page is only usable once SetupLoading has cleared.
        Until(() => !store.SetupLoading);
        return store;
    }

    [Fact]
    public void AnAgentIsAddedWithTheWholeList()
    {
        using var site = new Site();
        var store = Opened(site);
        Assert.Equal(2, store.Setup!.PerSession);
        Assert.Equal("Tracker", store.ConnectedTools.Single().Name);
        Assert.Equal(["ziggy", "s1"], store.SessionAgents.Select(a => a.Id));
        Assert.True(store.DisplayModel("L2")!.Removed);
        Assert.False(store.DisplayModel("L1")!.Removed);

        // The new agent's id "n1" appears only in this answer, so SessionAgents must be taken from
        // the PUT reply rather than from what was sent.
        site.Answer("PUT", $"/api/runs/{Token}/agents", 200, """{"agents":[{"id":"ziggy","name":"Ziggy"},{"id":"s1","name":"Skeptic"},{"id":"n1","name":"Numbers check"}]}""");
        store.UseDraft(store.Setup.Starters[0]);
        store.Draft.Pick("srv", "find", true);
        store.AddAgent();
        Until(() => !store.AgentSetup);

        var sent = Json.List(Json.Obj(site.To("PUT", $"/api/runs/{Token}/agents").Single().Body)!["agents"]);
        // The whole member list goes out on every change, and the new agent is sent with an empty
        // id.
        Assert.Equal(["ziggy", "s1", ""], sent.Select(a => Json.Str(a["id"])));
        Assert.Equal("often", Json.Str(sent[1]["pace"]));
        // Pace "normal" and web false are filled in for the starter, and the picked tool is
        // grouped under its server id.
        Assert.Equal("""{"name":"Numbers check","instructions":"Check every number said.","pace":"normal","web":false,"connected":[{"server":"srv","tools":["find"]}]}""",
            sent[2].ToJsonString());
        Assert.Equal(["ziggy", "s1", "n1"], store.SessionAgents.Select(a => a.Id));
        // After a successful add the page closes, the tab switches to Agents and the draft is
        // emptied.
        Assert.Equal(Tab.Agents, store.Tab);
        Assert.Equal("", store.Draft.Name);
    }

    [Fact]
    public void ADraftWithAProblemIsRefusedWithoutACall()
    {
        using var site = new Site();
        var store = Opened(site);
        // Counting requests before the add proves the refused draft made no call at all.
        var asked = site.Requests.Count;
        store.Draft.Instructions = "Long enough instructions.";
        store.AddAgent();
        Assert.Equal("Give it a name.", store.SetupError);
        Assert.Equal(asked, site.Requests.Count);
        Assert.True(store.AgentSetup);
    }

    [Fact]
    public void AnAgentIsRemovedAndOneIsDesignedFromWords()
    {
        using var site = new Site();
        var store = Opened(site);
        site.Answer("PUT", $"/api/runs/{Token}/agents", 200, """{"agents":[{"id":"ziggy","name":"Ziggy"}]}""");
        // Removing sends the list without s1, and L1's display, whose agent was Skeptic, then
        // counts as removed too.
        store.RemoveAgent("s1");
        Until(() => store.SessionAgents.Count == 1);
        Assert.Equal(["ziggy"], Json.List(Json.Obj(site.To("PUT", $"/api/runs/{Token}/agents").Single().Body)!["agents"]).Select(a => Json.Str(a["id"])));
        Assert.True(store.DisplayModel("L1")!.Removed);

        site.Answer("POST", "/api/agents/design", 200, """{"agent":{"name":"Numbers","instructions":"Ask where each number comes from.","pace":"rarely"}}""");
        // The surrounding spaces are trimmed before the description is posted as "text".
        store.Describe = " push back on numbers ";
        store.DesignAgent();
        Until(() => store.Draft.Name == "Numbers");
        Assert.Equal("push back on numbers", Json.Str(Json.Obj(site.To("POST", "/api/agents/design").Single().Body)!["text"]));
        Assert.Equal("rarely", store.Draft.Pace);

        // A 502 with an empty body appears as the generic sentence in SetupError instead of
        // escaping as an exception.
        site.Answer("POST", "/api/agents/design", 502, "");
        store.DesignAgent();
        Until(() => store.SetupError.Length > 0);
        Assert.Equal("The site answered 502.", store.SetupError);
    }
}
