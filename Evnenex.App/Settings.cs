/*
 * Stores per-user settings as one JSON object in settings.json under roaming AppData. The file is
 * loaded on first access and rewritten in full after each Set. The device key is kept in its own
 * file, encrypted with DPAPI for the current user. The typed getters return the fallback, or null,
 * when a key is missing or holds the wrong JSON type.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Evnenex.Core;

namespace Evnenex.App;

public static class Settings
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evnenex");
    static readonly string FilePath = Path.Combine(Folder, "settings.json");
    static readonly string KeyPath = Path.Combine(Folder, "device.key");
    static JsonObject? data;
    /// <summary>
    /// Load runs on first access only. An IOException, such as a missing file, or a null from
    /// Json.Obj gives an empty object.
    /// </summary>
    static JsonObject Data => data ??= Load();

    static JsonObject Load()
    {
        Directory.CreateDirectory(Folder);
        try { return Json.Obj(File.ReadAllText(FilePath)) ?? new JsonObject(); }
        catch (IOException) { return new JsonObject(); }
    }

    static void Save()
    {
        try
        {
            // The data is written to a temporary file and then moved over the real one, so the
            // file is replaced whole. On failure the error is only logged, and the value in memory
            // stays changed.
            File.WriteAllText(FilePath + ".tmp", Data.ToJsonString());
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (IOException e) { Log.Write("settings: could not save (" + e.GetType().Name + ")"); }
    }

    /// <summary>
    /// For example, "showWindow": "yes" is not a bool, so the fallback is returned.
    /// </summary>
    public static bool Bool(string k, bool fallback) => Data[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
    public static string? Str(string k) => Data[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static void Set(string k, bool v) { Data[k] = v; Save(); }
    /// <summary>
    /// A null value removes the key instead of storing JSON null.
    /// </summary>
    public static void Set(string k, string? v) { if (v == null) { Data.Remove(k); } else { Data[k] = v; } Save(); }

    /// <summary>
    /// The result is built by Wire.Origins from the strings in the "origins" entry.
    /// </summary>
    public static List<string> Origins => Wire.Origins(Json.Strings(Data["origins"]));

    public static bool ShowWindow { get => Bool("showWindow", true); set => Set("showWindow", value); }
    public static bool AutoRecord { get => Bool("autoRecord", true); set => Set("autoRecord", value); }
    public static bool KeyScreens { get => Bool("keyScreens", true); set => Set("keyScreens", value); }

    // The value is kept encrypted with this Windows account; a key file copied from another account
    // reads as no key.
    public static string? DeviceKey
    {
        get
        {
            try
            {
                return File.Exists(KeyPath)
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser))
                    : null;
            }
            catch (Exception e) when (e is IOException or CryptographicException)
            {
                Log.Write("device key: could not read it (" + e.GetType().Name + ")");
                return null;
            }
        }
        set
        {
            try
            {
                // A null value deletes the key file; File.Delete does not throw when the file is
                // already gone.
                if (value == null) { File.Delete(KeyPath); return; }
                var bytes = Encoding.UTF8.GetBytes(value);
                // No extra entropy is used, so the current Windows account alone can decrypt the
                // file.
                File.WriteAllBytes(KeyPath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is IOException or CryptographicException)
            {
                Log.Write("device key: could not save it (" + e.GetType().Name + ")");
            }
        }
    }
}
