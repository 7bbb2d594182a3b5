/*
 * Windows shell helpers. They open links in the default handler, manage the per-user Run entry
 * that starts the app at login, and register the evnenex-audio URL scheme under HKCU Classes so
 * that such links start this executable with the link as its argument. They also copy text to the
 * clipboard and read the version string.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Evnenex.Core;

namespace Evnenex.App;

public static class Shell
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static readonly string Exe = Environment.ProcessPath ?? "evnenex.exe";

    public static void Open(string url)
    {
        if (!url.StartsWith("https://", StringComparison.Ordinal)
            && !url.StartsWith("http://", StringComparison.Ordinal)
            && !url.StartsWith("ms-settings:", StringComparison.Ordinal))
        {
            return;
        }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("could not open a page (" + e.GetType().Name + ")"); }
    }

    public static bool OpenAtLogin
    {
        // Returns true when any string value named evnenex exists, whatever path it holds.
        get { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("evnenex") is string; }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so that a path containing spaces still starts the program.
            if (value) { k.SetValue("evnenex", $"\"{Exe}\""); }
            else { k.DeleteValue("evnenex", throwOnMissingValue: false); }
        }
    }

    public static void RegisterLinks()
    {
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\evnenex-audio")!;
            root.SetValue("", "URL:evnenex");
            root.SetValue("URL Protocol", "");
            using var command = root.CreateSubKey(@"shell\open\command")!;
            // Windows puts the link in place of %1, so it arrives in Main's arguments and is
            // forwarded to a running instance.
            command.SetValue("", $"\"{Exe}\" \"%1\"");
        }
        catch (Exception e) { Log.Write("could not register evnenex-audio links (" + e.GetType().Name + ")"); }
    }

    // The clipboard can refuse a copy while another program has it open.
    public static bool CopyText(string s)
    {
        try { System.Windows.Clipboard.SetText(s); return true; }
        catch (System.Runtime.InteropServices.ExternalException) { return false; }
    }

    /// <summary>
    /// Returns the assembly's informational version, or "?" if it has none.
    /// </summary>
    public static string Version =>
        typeof(Shell).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "?";
}
