/*
 * Tests SendChat on a SessionStore: the trimmed question is posted with the claim header to the
 * run's chat endpoint, and the answer's items replace the chat list, while a refusal keeps the
 * list and puts the text back in the draft.
 */
using Evnenex.Core;
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Job 10: asking Ziggy from the window's chat tab.
public class ZiggyChatTests
{
    [Fact]
    public void ASentQuestionShowsZiggysAnswer()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/runs/{Token}/chat", 200, """{"items":[{"role":"user","text":"depth?"},{"role":"ziggy","text":"7.2 m","sources":[{"start":65000,"speaker":"Jo","text":"7.2 metres"}]}]}""");
        var store = Store(site);
        store.ChatDraft = " depth? ";
        // The draft is cleared at once, before the answer arrives, and ChatTyping stays true until
        // the answer comes.
        store.SendChat(store.ChatDraft);
        Assert.Equal("", store.ChatDraft);
        Until(() => !store.ChatTyping);

        var sent = site.To("POST", $"/api/runs/{Token}/chat").Single();
        Assert.Equal("depth?", Json.Str(Json.Obj(sent.Body)!["text"]));
        Assert.Equal("claim1", sent.Headers["X-Evnenex-Claim-Key"]);
        // The list comes entirely from the answer's items, the user's question included.
        Assert.Equal(["depth?", "7.2 m"], store.Chat.Select(e => e.Text));
        Assert.True(store.Chat[1].FromZiggy);
        Assert.Equal("", store.ChatError);

        // Text that is only spaces sends nothing, so typing never starts.
        store.SendChat("   ");
        Assert.False(store.ChatTyping);
    }

    [Fact]
    public void ARefusedQuestionIsPutBack()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/runs/{Token}/chat", 503, "<html>busy</html>");
        var store = Store(site);
        var before = store.Chat;
        store.SendChat("depth?");
        Until(() => !store.ChatTyping);
        // The same list instance remains, and the error names the status rather than the HTML
        // body.
        Assert.Same(before, store.Chat);
        Assert.Equal("depth?", store.ChatDraft);
        Assert.Equal("The site answered 503.", store.ChatError);
    }
}
