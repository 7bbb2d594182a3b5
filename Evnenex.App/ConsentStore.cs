/*
 * Lists which apps have used the microphone by reading the current user's consent subtree in the
 * registry, turning each app subkey into a MicUse with a packaged flag and two last-used times.
 * Store apps are direct subkeys, while classic desktop programs sit one level deeper under
 * NonPackaged. A read error is swallowed and ends the walk early.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Win32;
using Evnenex.Core;

namespace Evnenex.App;

// Reads the per-app record Windows keeps of microphone use.
public static class ConsentStore
{
    private const string Root =
        @"Software\Microsoft\Windows\CurrentVersion" +
        @"\CapabilityAccessManager\ConsentStore\microphone";

    public static List<MicUse> Read()
    {
        var uses = new List<MicUse>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(Root);
            // A missing consent key gives an empty list, not an error.
            if (root is null) return uses;
            foreach (var key in root.GetSubKeyNames())
            {
                if (key == "NonPackaged")
                {
                    // Classic desktop programs share one subtree.
                    using (var np = root.OpenSubKey(key))
                        foreach (var child in np?.GetSubKeyNames() ?? Array.Empty<string>())
                            using (var k = np!.OpenSubKey(child))
                                if (k is not null) uses.Add(Use(child, false, k));
                }
                else
                    using (var k = root.OpenSubKey(key))
                        if (k is not null) uses.Add(Use(key, true, k));
            }
        }
        catch (Exception e) when
            (e is SecurityException or UnauthorizedAccessException or System.IO.IOException)
        { } // no key, or not readable: say nothing rather than guess
        // After a caught exception this still returns the entries read before the failure.
        return uses;
    }

    private static MicUse Use(string key, bool packaged, RegistryKey k) => new(
        key,
        packaged,
        Q(k.GetValue("LastUsedTimeStart")),
        Q(k.GetValue("LastUsedTimeStop")));

    /// <summary>
    /// A registry QWORD comes back as long and a DWORD as int; a missing value, which GetValue
    /// returns as null, or any other type becomes 0.
    /// </summary>
    private static long Q(object? v) => v switch
    {
        long l => l,
        int i => i,
        _ => 0,
    };
}
