namespace Evnenex.Core;

// Where a voice is kept, and how.
public static class Keeping {
    // What the email box starts with. Once the box has been typed in, or `over`
    // is set, or there is a saved address, it is the saved one. Otherwise it is
    // the account's address when `owned` and there is one, else nothing.
    public static string? DefaultEmail(bool owned, string? account, bool touched, string? saved, bool over) {
        // Once the box is typed in or over is set, the saved value wins even when it is null. An
        // emptied box is then not refilled with the account address.
        if (touched || over || saved != null) return saved;
        return owned && !string.IsNullOrEmpty(account) ? account : null;
    }

    // Takes an email that could be one: an at, a dot, and no space.
    public static bool Plausible(string e) {
        // Trimming first keeps leading or trailing spaces from failing the no-space check.
        e = e.Trim();
        return e.Contains('@') && e.Contains('.') && !e.Contains(' ');
    }
}
