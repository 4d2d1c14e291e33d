/*
 * Keeps a device's pairing state as indented JSON under the user's local application data folder.
 * The sync key is written only in Windows data-protection form, base64 encoded, and the SyncKey
 * property converts it in both directions. Load never throws: a missing or unreadable file gives a
 * fresh, empty state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taskly.Windows;

internal sealed class LocalState
{
    public string? DeviceToken { get; set; }
    public string? DeviceId { get; set; }
    public string? ProtectedSyncKey { get; set; }
    public long Revision { get; set; }

    /// <summary>
    /// JsonIgnore keeps the plain key out of the file, so only ProtectedSyncKey is serialized.
    /// </summary>
    [JsonIgnore]
    public string? SyncKey
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ProtectedSyncKey)) return null;
            // Bad base64, or data protected under another Windows user, gives null instead of an
            // exception.
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedSyncKey), null, DataProtectionScope.CurrentUser);
                // The decoded bytes are zeroed once they have been turned into a string; the
                // string itself stays in memory.
                try { return Encoding.UTF8.GetString(bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch { return null; }
        }
        set
        {
            // A blank value clears the stored key instead of protecting an empty string.
            if (string.IsNullOrWhiteSpace(value))
            {
                ProtectedSyncKey = null;
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            try { ProtectedSyncKey = Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Taskly", "windows-state.json");

    public static LocalState Load()
    {
        try { return JsonSerializer.Deserialize<LocalState>(File.ReadAllText(FilePath)) ?? new LocalState(); }
        catch { return new LocalState(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Clear()
    {
        DeviceToken = null;
        DeviceId = null;
        ProtectedSyncKey = null;
        Revision = 0;
        // A failed delete is ignored; the fields above are reset either way.
        try { File.Delete(FilePath); } catch { }
    }
}
