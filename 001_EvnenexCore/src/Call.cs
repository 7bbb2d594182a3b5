namespace Evnenex.Core;

// One app's worth of calling: the app, the key of the call, and the windows it
// has right now.
public sealed record Call(string App, string Key, IReadOnlyList<string> Windows);
