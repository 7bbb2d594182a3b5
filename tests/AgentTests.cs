/*
 * Checks the parts behind agent setup that work without a site. SetupInfo reads the site's limits,
 * with defaults for anything missing, and Problem judges a draft against them. AgentDraft reads
 * and writes the wire JSON, tracks tool picks and copies itself, and ConnServer filters the
 * connected servers down to the ones that can be offered. Every object is built from literal JSON.
 */
using System.Text.Json.Nodes;
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 13: agents added to a session, designed or filled in by hand.
public class AgentTests
{
    /// <summary>
    /// Null-forgiving because every literal passed here is a JSON object.
    /// </summary>
    static JsonObject Obj(string json) => Json.Obj(json)!;

    [Fact]
    public void TheSessionsLimitsOrTheirDefaultsJudgeADraft()
    {
        // The starter's pace "sometimes" is not kept: it is read back as "normal" below.
        var setup = new SetupInfo(Obj("""
            {"on":false,"perSession":2,"bounds":{"name":20,"instructions":500,"mcpServers":1,"mcpTools":2},
             "starters":[{"name":"S","instructions":"i","pace":"sometimes"}],"library":[{"name":"L"}],
             "models":[{"provider":"P","models":[{"spec":"p/a","name":"A","note":"fast"}]}]}
            """));
        Assert.False(setup.On);
        Assert.Equal((2, 20, 500, 1, 2), (setup.PerSession, setup.NameMax, setup.InstructionsMax, setup.McpServers, setup.McpTools));
        Assert.Equal("normal", setup.Starters[0].Pace);
        Assert.Equal("L", setup.Library[0].Name);
        Assert.Equal(new ModelChoice("p/a", "A", "fast"), setup.Models[0].Models[0]);

        // An empty object gives On true and defaults of 3 agents per session, 40 name characters,
        // 1500 instruction characters, 2 servers and 20 tools.
        var plain = new SetupInfo(Obj("{}"));
        Assert.True(plain.On);
        Assert.Equal((3, 40, 1500, 2, 20), (plain.PerSession, plain.NameMax, plain.InstructionsMax, plain.McpServers, plain.McpTools));

        // Problem reports the first failing rule in a fixed order: name, instruction length,
        // session cap, server count, tool count. Its second argument is the agent count it
        // compares with PerSession.
        var d = new AgentDraft { Name = "  ", Instructions = "short" };
        Assert.Equal("Give it a name.", setup.Problem(d, 5));
        d.Name = "Skeptic";
        Assert.Equal("Say what it should do (at least 10 characters).", setup.Problem(d, 5));
        // Instructions are trimmed before the 10-character check; with 2 agents already present,
        // the cap of 2 is then the first failure.
        d.Instructions = "  challenge the weakest claim  ";
        Assert.Equal("A session can have 2 agents. Remove one first.", setup.Problem(d, 2));
        d.Pick("s1", "a", true);
        d.Pick("s2", "a", true);
        // Two servers exceed the bound of 1 even though each has only one tool.
        Assert.Equal("An agent can use tools from at most 1 servers.", setup.Problem(d, 1));
        d.Pick("s2", "a", false);
        d.Pick("s1", "b", true);
        d.Pick("s1", "c", true);
        // Three tools on a single server exceed the bound of 2.
        Assert.Equal("An agent can have at most 2 tools.", setup.Problem(d, 1));
        d.Pick("s1", "c", false);
        Assert.Null(setup.Problem(d, 1));
    }

    [Fact]
    public void ADraftReadsAndWritesTheWireShape()
    {
        // The non-string tool 3, the server with an empty id and the server with an empty tool
        // list are all dropped on read.
        var d = new AgentDraft(Obj("""
            {"name":"N","instructions":"I","pace":"rarely","web":true,"model":"p/a",
             "connected":[{"server":"s1","tools":["a","b",3]},{"server":"","tools":["x"]},{"server":"s2","tools":[]}]}
            """));
        Assert.Equal(("rarely", true, "p/a"), (d.Pace, d.Web, d.Model));
        Assert.Equal(["s1"], d.Connected.Select(c => c.Server));
        Assert.True(d.Picked("s1", "b"));
        Assert.False(d.Picked("s2", "b"));

        var bare = new AgentDraft { Name = "  N ", Instructions = " I " };
        // With no model and no picks, both keys are left out, and the name and instructions are
        // trimmed.
        Assert.Equal("""{"name":"N","instructions":"I","pace":"normal","web":false}""", bare.ToJson().ToJsonString());
        Assert.Equal("""{"name":"N","instructions":"I","pace":"rarely","web":true,"model":"p/a","connected":[{"server":"s1","tools":["a","b"]}]}""",
            d.ToJson().ToJsonString());
    }

    [Fact]
    public void PicksNeverRepeatAndAnEmptyServerIsDropped()
    {
        var d = new AgentDraft();
        d.Pick("s1", "a", false);
        Assert.Empty(d.Connected);
        d.Pick("s1", "a", true);
        // Picking the same tool twice keeps a single entry; unpicking a server's last tool removes
        // the server entry.
        d.Pick("s1", "a", true);
        d.Pick("s1", "b", true);
        Assert.Equal(["a", "b"], d.Connected[0].Tools);
        d.Pick("s1", "a", false);
        d.Pick("s1", "b", false);
        Assert.Empty(d.Connected);
        Assert.Equal(0, d.ConnectedToolCount);
    }

    [Fact]
    public void ACopySharesNoListAndKeepsItsText()
    {
        var d = new AgentDraft { Name = " N ", Instructions = " I " };
        d.Pick("s1", "a", true);
        // The copy gets its own Connected lists, so picking on it leaves d unchanged, and its text
        // is copied untrimmed.
        var copy = d.Copy();
        copy.Pick("s1", "b", true);
        Assert.Equal(["a"], d.Connected[0].Tools);
        Assert.Equal((" N ", " I "), (copy.Name, copy.Instructions));
    }

    [Fact]
    public void OnlyReadyServersWithToolsAreOffered()
    {
        // Only a, which is connected with tools, and e, which is in reauth but has a tool, are
        // kept; b is pending, c has no tools and the fourth has an empty id.
        var servers = ConnServer.Parse(Obj("""
            {"servers":[{"id":"a","name":"A","status":"connected","tools":[{"name":"t","description":"d","readOnly":true},{"name":"w"}]},
                        {"id":"b","name":"B","status":"pending","tools":[{"name":"t"}]},
                        {"id":"c","name":"C","status":"reauth","tools":[]},
                        {"id":"","name":"D","status":"connected","tools":[{"name":"t"}]},
                        {"id":"e","name":"E","status":"reauth","tools":[{"name":"t"}]}]}
            """));
        Assert.Equal(["a", "e"], servers.Select(s => s.Id));
        // A missing description reads as empty and a missing readOnly as false.
        Assert.Equal([new ConnTool("t", "d", true), new ConnTool("w", "", false)], servers[0].Tools);
        Assert.Empty(ConnServer.Parse(null));
    }
}
