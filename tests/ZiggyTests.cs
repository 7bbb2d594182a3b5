/*
 * Checks that chat entries parsed from JSON keep only items with text, keep only complete sources
 * and links, and format source lines.
 */
using System.Text.Json.Nodes;
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 10: the chat with Ziggy.
public class ZiggyTests
{
    [Fact]
    public void TheChatKeepsEntriesWithTextAndShowsTheirSources()
    {
        // The number 5, the empty ziggy reply, the source without text and the link without url
        // should all be dropped.
        var list = ChatEntry.ParseList(JsonNode.Parse("""
            [{"role":"user","text":"what was the depth?"},{"role":"ziggy","text":""},5,
             {"role":"ziggy","text":"7.2 m","sources":[{"start":65000,"speaker":"Jonas","text":"7.2 metres"},{"start":1}],
              "links":[{"title":"Survey","url":"https://x.example"},{"title":"none"}]}]
            """)!);
        Assert.Equal(["what was the depth?", "7.2 m"], list.Select(e => e.Text));
        Assert.Equal([false, true], list.Select(e => e.FromZiggy));
        // 65000 shows as 1:05, so starts are read as milliseconds.
        Assert.Equal(["[1:05] Jonas: 7.2 metres"], list[1].Sources.Select(ChatEntry.SourceLine));
        Assert.Equal([new ChatLink("Survey", "https://x.example")], list[1].Links);
        // An empty speaker leaves out the name and colon.
        Assert.Equal("[0:00] alone", ChatEntry.SourceLine(new ChatSource(0, "", "alone")));
        // An object instead of an array gives an empty list.
        Assert.Empty(ChatEntry.ParseList(JsonNode.Parse("""{"items":[]}""")!));
    }
}
