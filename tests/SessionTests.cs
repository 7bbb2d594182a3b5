/*
 * Tests what sits behind the live window. SseParser splits the raw event stream into (event, data)
 * pairs. SessionModel applies each pair (snapshot, patch, sync, turn, partial, status or finished)
 * to build turns, cards, displays, busy agents and the summary. Alias puts names in place of
 * speaker labels. The shared snapshot mixes valid entries with malformed ones, so the tests also
 * check what gets dropped.
 */
using System.Text;
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 8: the live session, from the event stream to what the window shows.
public class SessionTests
{
    const string Snapshot = """
        {"aliases":{"Speaker A":"Ana","n":5},
         "turns":[{"t":2,"speaker":"Ben","start":5000,"text":"Second"},
                  {"t":1,"speaker":"Speaker A","start":1000,"text":"(typed in the chat) hello"},{"speaker":"x"}],
         "research":[{"id":"r1","kind":"fact","headline":"Speaker A is right","body":"so says Speaker A","quote":"q","speaker":"Ben",
                      "tools":["web"],"sources":[{"title":"t","url":"https://x.example"},{"title":"no url"}],"verdict":"true","start":3000},
                     {"id":"a1","kind":"agent","agent":"Skeptic","headline":"h"},{"id":"a2","kind":"agent"}],
         "displays":{"L1":{"agent":"Skeptic","title":"Speaker A's page","rev":2,"at":"x","turn":3},
                     "L0":{"agent":"Ana","rev":0},"L2":{"agent":"analyst","rev":1}},
         "busy":{"research":{"since":"s"},"x":5}}
        """;

    static SessionModel Model(string snapshot = Snapshot)
    {
        var m = new SessionModel();
        m.Apply("", snapshot);
        return m;
    }

    [Fact]
    public void TheParserJoinsChunksSplitAnywhere()
    {
        var parser = new SseParser();
        // The stream uses both CRLF and LF line ends, two data lines, a comment line and an event
        // with no data; the '|' byte is cut out, and cut falls just after the first byte of the
        // two-byte UTF-8 form of é.
        var bytes = Encoding.UTF8.GetBytes("event: tu|rn\r\ndata: {\"a\":\r\ndata:  \"é\"}\r\n\r\n: keep-alive\n\nevent: x\n\ndata:y\n\n");
        var cut = Array.IndexOf(bytes, (byte)0xC3) + 1;
        var bar = Array.IndexOf(bytes, (byte)'|');
        var got = new List<(string, string)>();
        got.AddRange(parser.Feed(bytes.AsSpan(0, bar)));
        got.AddRange(parser.Feed(bytes.AsSpan(bar + 1, cut - bar - 1)));
        // Neither piece completes an event, so nothing comes out, and the half character has to be
        // held back rather than decoded.
        Assert.Empty(got);
        got.AddRange(parser.Feed(bytes.AsSpan(cut)));
        // Data lines are joined with a newline and lose one space after the colon; the comment and
        // the dataless event x yield nothing.
        Assert.Equal([("turn", "{\"a\":\n \"é\"}"), ("", "y")], got);
    }

    [Fact]
    public void ASnapshotBecomesTurnsCardsDisplaysAndBusy()
    {
        var m = Model();
        m.Apply("partial", """{"id":"p","speaker":"Ben","text":"typing","start":6000}""");
        m.Apply("partial", """{"id":"q","speaker":"Ben","text":"","start":7000}""");

        // Turns sort by t, the typed-in-chat prefix becomes the Typed flag, the turn without t is
        // dropped, and a partial with text comes last with id −1, while an empty partial is
        // hidden.
        Assert.Equal([(1, "hello", true, false), (2, "Second", false, false), (-1, "typing", false, true)],
            m.Turns.Select(t => (t.Id, t.Text, t.Typed, t.Partial)));

        var cards = m.Cards;
        // Cards come out in reverse snapshot order. Agent cards are marked Added, and one without
        // a name gets "Agent". Research cards show "Research" with their kind capitalised.
        Assert.Equal(["a2", "a1", "r1"], cards.Select(c => c.Id));
        Assert.Equal(("Agent", "", true), (cards[0].Agent, cards[0].Kind, cards[0].Added));
        Assert.Equal(("Skeptic", true), (cards[1].Agent, cards[1].Added));
        var r = cards[2];
        Assert.Equal(("Research", "Fact", false), (r.Agent, r.Kind, r.Added));
        // Speaker labels in the headline and body go through the aliases, and a source without a
        // url is dropped.
        Assert.Equal(("Ana is right", "so says Ana", 3000), (r.Headline, r.Body, r.Start));
        Assert.Equal([new CardSource("t", "https://x.example")], r.Sources);
        Assert.True(r.Same(Model().Cards[2]));
        Assert.False(r.Same(r with { Tools = ["web", "mail"] }));

        // L0, with rev 0, is left out, and L1's title goes through the aliases.
        Assert.Equal(["L2", "L1"], m.Displays.Select(d => d.Id));
        Assert.Equal(new DisplayMeta("L1", "Skeptic", "Ana's page", 2, "x", 3), m.Displays[1]);
        // Only busy entries that are objects with a since value survive, and "research" is named
        // on its own even when the lookup returns null.
        Assert.Equal([new BusyAgent("research", "s")], m.Busy);
        Assert.Equal("Research working…", SessionModel.BusyLine(m.Busy, _ => null!));
    }

    [Fact]
    public void TheBusyLineAndTheClock()
    {
        Assert.Equal("", SessionModel.BusyLine([], _ => "x"));
        Assert.Equal("Skeptic working…", SessionModel.BusyLine([new("L1", "")], _ => "Skeptic"));
        Assert.Equal("An agent working…", SessionModel.BusyLine([new("L1", "")], _ => null!));
        // One busy agent is named, or called "An agent" when the lookup gives null; two or more
        // become a count.
        Assert.Equal("2 agents working", SessionModel.BusyLine([new("L1", ""), new("L2", "")], _ => "x"));
        // The clock truncates to whole seconds (65 700 ms is 1:05), shows hours only from one hour
        // up, and shows negative time as 0:00.
        Assert.Equal("1:05", SessionModel.Clock(65_700));
        Assert.Equal("1:02:05", SessionModel.Clock(3_725_000));
        Assert.Equal("0:00", SessionModel.Clock(-5));
    }

    [Fact]
    public void PatchesApplyInOrderAndAGapAsksForAResync()
    {
        var m = Model();
        m.Apply("patch", """{"patchSeq":1,"set":{"busy":null}}""");
        Assert.True(m.NeedsResync);   // no sync yet
        m.Apply("", Snapshot);
        Assert.False(m.NeedsResync);

        m.Apply("sync", """{"patchSeq":4}""");
        // Patch 5 follows sync 4: set replaces busy and decisions, and the append from index 1
        // leaves the stored turns array with two entries while the shown turns still list ids 1 to
        // 3.
        m.Apply("patch", """{"patchSeq":5,"set":{"busy":null,"decisions":[{"text":"go"}]},"append":{"turns":{"from":1,"items":[{"t":3,"speaker":"Cy","start":9000,"text":"Third"}]},"bad":{"items":[]}}}""");
        Assert.Empty(m.Busy);
        Assert.Equal([1, 2, 3], m.Turns.Select(t => t.Id));
        Assert.Equal(2, m.Snapshot["turns"]!.AsArray().Count);

        // A repeated number is ignored without asking for a resync, while a jump from 5 to 7 is
        // ignored and does ask for one.
        m.Apply("patch", """{"patchSeq":5,"set":{"busy":{"L1":{"since":"s"}}}}""");
        Assert.Empty(m.Busy);
        Assert.False(m.NeedsResync);
        m.Apply("patch", """{"patchSeq":7,"set":{"busy":{"L1":{"since":"s"}}}}""");
        Assert.Empty(m.Busy);
        Assert.True(m.NeedsResync);
    }

    [Fact]
    public void AFinishedFrameKeepsTheLastStateAndDropsPartials()
    {
        var m = Model();
        m.Apply("partial", """{"id":"p","speaker":"Ben","text":"typing","start":6000}""");
        m.Apply("turn", """{"t":2,"speaker":"Ben","start":5000,"text":"Second, corrected"}""");
        m.Apply("status", """{"state":"ending","notice":"Stopping soon"}""");
        m.Apply("", """{"finished":true}""");
        // The turn with an existing t replaced that turn's text; the finished frame drops the
        // partial but keeps turns, cards and status.
        Assert.True(m.Finished);
        Assert.Equal(["hello", "Second, corrected"], m.Turns.Select(t => t.Text));
        Assert.Equal(3, m.Cards.Count);
        Assert.Equal(("ending", "Stopping soon"), (m.StatusState, m.StatusNotice));
    }

    static string Shape(SummaryModel s) =>
        string.Join(" | ", s.Sections.Select(x => $"{x.Id}:{x.Title}:{(x.Checklist ? "[]" : "")}{string.Join(";", x.Items)}"));

    [Fact]
    public void TheSummaryTakesEachOfItsThreeShapes()
    {
        // A final summary wins over the report. Its sections come in a fixed order, empty titles
        // take defaults, next steps become a checklist, and empty items and sections are dropped.
        var final = Model("""
            {"final":{"title":"T","sections":[{"id":"topics","items":[{"text":"a"}]},{"id":"decisions","items":[{"text":"d"}]},
              {"id":"summary","title":"","items":[{"text":"s"},{"text":""}]},{"id":"next_steps","title":"To do","items":[{"text":"n"}]},{"id":"x","items":[]}]},
             "report":{"title":"ignored","sections":[]}}
            """).Summary;
        Assert.True(final.Final);
        Assert.Equal("T", final.Title);
        Assert.Equal("summary:Summary:s | next_steps:To do:[]n | decisions:Decided:d | topics:Key points by topic:a", Shape(final));

        var report = Model("""
            {"aliases":{"Speaker A":"Ana"},
             "report":{"title":"R","sections":[{"id":"summary","items":[{"text":"s"}]},{"id":"next","items":[{"text":"from the report"}]},
               {"id":"questions","items":[{"text":"q?"}]},{"id":"decisions","items":[{"text":"old"}]},{"id":"risks","items":[{"text":"r"}]},{"id":"zz","items":[]}]},
             "actions":[{"owner":"Speaker A","action":"send","due":"Friday","present":false},{"owner":"","action":"call","status":"done"}],
             "decisions":[{"text":"go"}]}
            """).Summary;
        Assert.False(report.Final);
        Assert.Equal("R", report.Title);
        // Top-level actions and decisions replace the report's own. Actions show the aliased
        // owner, "(not present)", the due day, "No owner yet" and "(done)". Questions become
        // section open, and the unknown empty section is dropped.
        Assert.Equal("summary:Summary:s | next:Next steps:[]Ana (not present) — send — Friday;No owner yet — call (done) | "
            + "decisions:Decided:go | open:Open questions:q? | risks:Concerns and risks:r", Shape(report));
        // Without top-level actions or decisions, the report's own next and decisions items are
        // kept.
        Assert.Equal("next:Next steps:[]from the report | decisions:Decided:old",
            Shape(Model("""{"report":{"sections":[{"id":"next","items":[{"text":"from the report"}]},{"id":"decisions","items":[{"text":"old"}]}]}}""").Summary));

        var points = Model("""
            {"points":[{"kind":"question","speaker":"Ana","text":"why?"},{"kind":"zeta","speaker":"B","text":"z"},{"kind":"decision","speaker":"B","text":"yes"}],
             "actions":[{"owner":"B","action":"act"}]}
            """).Summary;
        // Points group by kind under "kind:" ids with pluralised, capitalised titles, ordered by
        // kind after the next steps from actions; an empty snapshot gives an empty summary.
        Assert.Equal("next:Next steps:[]B — act | kind:decision:Decisions:B — yes | kind:question:Questions:Ana — why? | kind:zeta:Zetas:B — z", Shape(points));
        Assert.True(Model("{}").Summary.IsEmpty);
    }

    [Fact]
    public void AliasesRestoreNamesAndGroups()
    {
        var map = new Dictionary<string, string> { ["Speaker A"] = "Ana", ["Speaker B"] = "Ben", ["Speaker AB"] = "Abe" };
        // Group forms such as "Speakers A and B" or "A, B & AB" expand to each name. A group with
        // an unmapped letter is left whole, AB is not read as A followed by B, and a label joined
        // to a preceding letter is not matched.
        Assert.Equal("Ana and Ben agreed with Ana.", Alias.Text("Speakers A and B agreed with Speaker A.", map));
        Assert.Equal("Ana, Ben & Abe", Alias.Text("Speakers A, B & AB", map));
        Assert.Equal("Speakers A and C met Abe", Alias.Text("Speakers A and C met Speaker AB", map));
        Assert.Equal("xSpeaker A", Alias.Text("xSpeaker A", map));
        Assert.Equal("Speaker A", Alias.Text("Speaker A", new Dictionary<string, string>()));
    }
}
