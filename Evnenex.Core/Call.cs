namespace Evnenex.Core;

// One app's worth of calling: the app, the key of the call, and the exe names
// whose windows belong to it.
public sealed record Call(string App, string Key, IReadOnlyList<string> Exes);
