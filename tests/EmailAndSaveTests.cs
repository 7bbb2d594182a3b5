/*
 * Drives the store's email, save and keep actions against a stub site, checking the requests sent,
 * including whether they carry the claim key header, and the store's state after success or
 * refusal. Email goes to the session's notify call. Saving claims the session for the signed-in
 * account and then sets the email to it. Keep switches are put to the account's recording
 * settings.
 */
using Evnenex.App;
using Evnenex.Core;
using Evnenex.Stubs;
using Xunit;
using static Evnenex.Tests.Sites;

namespace Evnenex.Tests;

// Job 11: emailing the notes.
public class EmailNotesTests
{
    [Fact]
    public void AnAddressIsSetAndCanBeTurnedOff()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/live/{Token}/notify", 200, "{}");
        var store = Store(site);
        // The address is trimmed before it is sent and stored.
        store.SetEmail(" ana@x.example ");
        Until(() => !store.EmailBusy && store.EmailSaved != null);
        Assert.Equal("ana@x.example", store.EmailSaved);
        Assert.Equal("ana@x.example", Json.Str(Json.Obj(site.To("POST", $"/api/live/{Token}/notify")[0].Body)!["email"]));

        // ChangeEmail clears the saved address but keeps it in the field for editing.
        store.ChangeEmail();
        Assert.Null(store.EmailSaved);
        Assert.Equal("ana@x.example", store.EmailField);
        // Sending an empty address turns the email off and shows that as the message.
        store.SetEmail("");
        Until(() => store.EmailMessage.Length > 0);
        Assert.Null(store.EmailSaved);
        Assert.Equal("No email will be sent for this session.", store.EmailMessage);
    }

    [Fact]
    public void ARefusalIsShown()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/live/{Token}/notify", 422, "That address cannot take mail.");
        var store = Store(site);
        store.SetEmail("ana@x.example");
        Until(() => store.EmailMessage.Length > 0);
        // The refusal body becomes the message, nothing counts as saved, and the field is marked
        // touched.
        Assert.Equal("That address cannot take mail.", store.EmailMessage);
        Assert.Null(store.EmailSaved);
        Assert.True(store.EmailTouched);
    }
}

// Job 12: saving the session to the signed-in account.
public class SaveToAccountTests
{
    [Fact]
    public void SavingOwnsTheSessionAndEmailsTheAccountQuietly()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/live/{Token}/save", 200, "{}");
        site.Answer("POST", $"/api/live/{Token}/notify", 200, "{}");
        var store = Store(site, account: "ana@x.example");
        var owned = false;
        store.OnOwned = () => owned = true;
        store.SaveToAccount();
        Until(() => store.EmailSaved != null);

        // The save call carries the claim key; afterwards the claim is dropped and the session
        // counts as owned.
        Assert.Equal("claim1", site.To("POST", $"/api/live/{Token}/save").Single().Headers["X-Evnenex-Claim-Key"]);
        Assert.True(store.Info.Owned);
        Assert.Null(store.Info.Claim);
        Assert.True(owned);
        var notify = site.To("POST", $"/api/live/{Token}/notify").Single();
        // The follow-up notify goes without the claim and leaves EmailMessage empty.
        Assert.False(notify.Headers.ContainsKey("X-Evnenex-Claim-Key"));
        Assert.Equal("ana@x.example", store.EmailSaved);
        Assert.Equal("", store.EmailMessage);
    }

    [Fact]
    public void NothingIsSavedWithoutAnAccountAndARefusalKeepsTheClaim()
    {
        using var site = new Site();
        site.Answer("POST", $"/api/live/{Token}/save", 403, "Not yours.");
        Store(site).SaveToAccount();
        var store = Store(site, account: "ana@x.example");
        store.SaveToAccount();
        Until(() => store.Toast.Length > 0);
        // The store without an account sends nothing, so the only request is the second store's
        // save.
        Assert.Single(site.Requests);
        Assert.Equal("Not yours.", store.Toast);
        // A refused save keeps the claim and leaves the session unowned.
        Assert.Equal("claim1", store.Info.Claim);
        Assert.False(store.Info.Owned);
    }
}

// Job 15: the account's keep switches.
public class KeepTests
{
    [Fact]
    public void AKeepIsPutToTheAccountWithoutTheClaim()
    {
        using var site = new Site();
        site.Answer("PUT", "/api/me/recording", 200, "{}");
        var store = Store(site, account: "ana@x.example");
        var told = new List<(Pref, bool)>();
        store.OnPref = (p, on) => told.Add((p, on));
        store.Set(Pref.KeepAudio, true);
        // The switch flips locally before the PUT answers, and OnPref fires only after it
        // succeeds.
        Assert.True(store.Prefs.KeepAudio);
        Until(() => told.Count == 1);
        var put = site.To("PUT", "/api/me/recording").Single();
        Assert.True(Json.Bool(Json.Obj(put.Body)!["audio"]));
        Assert.False(put.Headers.ContainsKey("X-Evnenex-Claim-Key"));
        Assert.Equal((Pref.KeepAudio, true), told[0]);
    }

    [Fact]
    public void ARefusalPutsTheSwitchBack()
    {
        using var site = new Site();
        site.Answer("PUT", "/api/me/recording", 402, "Keeping video needs a plan that keeps it.");
        var store = Store(site, account: "ana@x.example");
        var told = 0;
        store.OnPref = (_, _) => told++;
        store.Set(Pref.KeepVideo, true);
        Until(() => store.Toast.Length > 0);
        // A 402 puts the switch back and shows the body as a toast without calling OnPref, though
        // the request did ask for video.
        Assert.False(store.Prefs.KeepVideo);
        Assert.Equal("Keeping video needs a plan that keeps it.", store.Toast);
        Assert.Equal(0, told);
        Assert.True(Json.Bool(Json.Obj(site.Requests.Single().Body)!["video"]));
    }
}
