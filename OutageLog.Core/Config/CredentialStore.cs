/*
 * Keeps a case-insensitive map of named secrets in one file, stored as JSON encrypted with Windows
 * DPAPI at machine scope. There is no cached state: Set, Remove and RemoveWithPrefix each Load the
 * whole map, change it, and hand it back to Save, which rewrites the whole file. Save writes the
 * encrypted bytes to a temporary file, moves it over the target and then narrows the file's access
 * rules. Plaintext byte buffers are zeroed once they have been used. TryGet turns a missing key or
 * an unreadable file into a null result and a message that callers can show.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OutageLog.Core.Config;

/// <summary>
/// Generic protected secret store, shared by the mail password and the Microsoft 365 credentials.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect. A blob only unprotects with the same
    /// entropy it was saved with, so changing this value makes every existing file unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OutageLog.Credentials.v1");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        // Copying the entries into this dictionary, rather than returning the deserialized one, is
        // what makes lookups case-insensitive. If the JSON holds two keys that differ only by
        // case, the later one wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing file counts as an empty store, not an error. Set then creates the file on its
        // first Save.
        if (!File.Exists(path)) return result;

        byte[] protectedBytes = File.ReadAllBytes(path);
        // Machine scope ties the blob to this computer rather than to a user account. A file
        // copied from elsewhere throws CryptographicException here, outside the try, and TryGet
        // reports that.
        byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(plainBytes) ?? new();
            foreach (var (k, v) in dict) result[k] = v;
        }
        finally
        {
            // The decrypted JSON bytes are cleared even if deserialization throws. The strings
            // already built from them are not cleared.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
        return result;
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // Writing beside the target and then moving over it means that a failure part-way
            // through leaves the previous file whole rather than a truncated blob.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine));
            File.Move(tmp, path, overwrite: true);
            // Access rules are applied after the move, so they land on the final file and not on
            // the temporary one.
            RestrictToAdministrators(path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static void Set(string key, string value, string? path = null)
    {
        var dict = Load(path);
        dict[key] = value;
        Save(dict, path);
    }

    public static void Remove(string key, string? path = null)
    {
        var dict = Load(path);
        // The file is only rewritten when the key existed, so removing an absent key leaves the
        // file and its access rules untouched.
        if (dict.Remove(key)) Save(dict, path);
    }

    /// <summary>Removes every entry whose name is a child of the given prefix (per-channel secrets).</summary>
    public static void RemoveWithPrefix(string prefix, string? path = null)
    {
        var dict = Load(path);
        // The matching keys are copied into a list first, because a dictionary's keys can't be
        // removed while they are being enumerated. The match is a plain case-insensitive
        // StartsWith, so the prefix "mail" matches both "mail.password" and "mailbox".
        var doomed = dict.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var k in doomed) dict.Remove(k);
        if (doomed.Count > 0) Save(dict, path);
    }

    /// <summary>
    /// Secret for <paramref name="key"/>, or null with <paramref name="error"/> explaining why. Kept here
    /// so every caller reports an unreadable vault the same way and an auth failure is never misdiagnosed
    /// as a network problem.
    /// </summary>
    public static string? TryGet(string key, out string? error, string? path = null)
    {
        error = null;
        try
        {
            // An entry stored as an empty string is treated the same as no entry.
            if (Load(path).TryGetValue(key, out string? v) && v.Length > 0) return v;
            error = "No secret is stored for this setting. Open OutageLog as administrator and enter it again.";
        }
        catch (Exception e) when (e is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these four exception types are reported this way. Any other exception
            // propagates to the caller.
            error = "The stored secrets could not be read (they were saved on another computer, or the file is damaged). Enter them again.";
        }
        return null;
    }

    static void RestrictToAdministrators(string file)
    {
        try
        {
            var info = new FileInfo(file);
            var sec = new System.Security.AccessControl.FileSecurity();
            // Blocks inheritance and discards the inherited rules, so only the rules added below
            // grant access.
            sec.SetAccessRuleProtection(true, false);
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            // The account running the save also gets full control, so that the same process can
            // read the file back.
            var me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (me != null)
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    me, System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(sec);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or PlatformNotSupportedException or NotImplementedException)
        {
            // ACL hardening is defence in depth; failure here must not break saving.
        }
    }
}
