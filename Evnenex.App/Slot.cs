namespace Evnenex.App;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Border that caches its child between rebuilds. Re-render calls
/// <see cref="Set"/> with a signature; the child is only rebuilt when it changes.
/// </summary>
internal sealed class Slot : Border
{
    private object? sig;
    private bool has;

    public void Set(object signature, Func<UIElement> build)
    {
        // Signatures are compared with Equals. Boxed values and records compare by value, other
        // objects by reference unless Equals is overridden.
        if (has && Equals(sig, signature)) return;
        has = true;
        sig = signature;
        Child = build();
    }

    /// <summary>
    /// Forces the next Set to rebuild, even when the signature is the same.
    /// </summary>
    public void Reset() => has = false;
}
