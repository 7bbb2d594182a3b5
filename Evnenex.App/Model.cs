/*
 * Holds the user's preferences as an immutable record that is changed by copying, plus an
 * exception whose message is already a sentence fit to show.
 */
namespace Evnenex.App;

/// User preferences.
public sealed record Prefs(bool Login = false, bool AutoRecord = true, bool ShowWindow = true, bool KeyScreens = true,
                           bool KeepAudio = false, bool KeepVideo = false,
                           string Site = "", string? Version = "", string? Account = null, string? Note = null, bool Starting = false,
                           bool MicSilent = false) {
    /// <summary>
    /// Returns a copy with one flag set to on and every other field unchanged; KeepVideo is set by
    /// the discard arm, so With(Pref.KeepVideo, true) yields a copy where only KeepVideo is true.
    /// </summary>
    public Prefs With(Pref p, bool on) => p switch {
        Pref.Login => this with { Login = on }, Pref.AutoRecord => this with { AutoRecord = on },
        Pref.ShowWindow => this with { ShowWindow = on }, Pref.KeyScreens => this with { KeyScreens = on },
        Pref.KeepAudio => this with { KeepAudio = on }, _ => this with { KeepVideo = on } };
}

/// An error the site reported, already a sentence.
public sealed class ApiError(string message) : Exception(message);
