namespace Evnenex.Core;

/// <summary>
/// Metadata for a displayed window.
/// </summary>
public sealed record DisplayMeta(
    string Id, string Agent, string Title, int Rev, string At, int Turn);

/// <summary>A busy agent and when it started.</summary>
public sealed record BusyAgent(string Id, string Since);
