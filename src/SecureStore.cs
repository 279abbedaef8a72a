/*
 * Persists one login, an identifier and a password, under the user's application data folder,
 * encrypted with Windows DPAPI in CurrentUser scope so only the same Windows user can decrypt it.
 * TryLoad moves an older plaintext file into the encrypted format on first read, and Save and
 * Clear also remove that plaintext file. All three methods swallow exceptions, so failures show
 * only as a false return or no effect.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace GalriTro;

public static class SecureStore
{
    private static string CredDir => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "callatec");
    private static string CredFile => Path.Combine(CredDir, "saved_login.dat");

    public static void Save(string bubuId, string password)
    {
        try
        {
            Directory.CreateDirectory(CredDir);
            // TryLoad splits at the first newline, so a newline inside the identifier would move
            // text into the password.
            var plain = System.Text.Encoding.UTF8.GetBytes(bubuId + "\n" + password);
            // No extra entropy is passed, so decryption depends only on the current user's DPAPI
            // key.
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(CredFile, encrypted);
            var oldFile = Path.Combine(CredDir, "saved_login.txt");
            // The plaintext copy is removed only after the encrypted file is written, and a failed
            // delete is ignored.
            try { if (File.Exists(oldFile)) File.Delete(oldFile); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Returns true if credentials were loaded. bubuId and password are empty if none saved.
    /// </summary>
    public static bool TryLoad(out string bubuId, out string password)
    {
        bubuId = "";
        password = "";
        try
        {
            var oldFile = Path.Combine(CredDir, "saved_login.txt");
            // Taken only when no encrypted file exists yet: the first line is the identifier, the
            // second the password.
            if (!File.Exists(CredFile) && File.Exists(oldFile))
            {
                var lines = File.ReadAllLines(oldFile);
                if (lines.Length >= 1) bubuId = lines[0].Trim();
                if (lines.Length >= 2) password = lines[1].Trim();
                // Re-saves in encrypted form before the plaintext is deleted, and only when an
                // identifier was found.
                if (!string.IsNullOrEmpty(bubuId)) Save(bubuId, password);
                try { File.Delete(oldFile); } catch { }
                return !string.IsNullOrEmpty(bubuId);
            }
            if (!File.Exists(CredFile)) return false;
            var encrypted = File.ReadAllBytes(CredFile);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var text = System.Text.Encoding.UTF8.GetString(plain);
            var nl = text.IndexOf('\n');
            // Without a newline the text is not in the layout Save writes, so nothing is reported
            // as loaded.
            if (nl < 0) return false;
            bubuId = text[..nl].Trim();
            // Example: "abc\npw " yields "abc" and "pw", since trimming also drops leading and
            // trailing whitespace from the password.
            password = text[(nl + 1)..].Trim();
            return !string.IsNullOrEmpty(bubuId);
        }
        catch { return false; }
    }

    public static void Clear()
    {
        try
        {
            // Both deletes share one try, so if the first throws the plaintext file is left in
            // place.
            if (File.Exists(CredFile)) File.Delete(CredFile);
            var oldFile = Path.Combine(CredDir, "saved_login.txt");
            if (File.Exists(oldFile)) File.Delete(oldFile);
        }
        catch { }
    }
}
