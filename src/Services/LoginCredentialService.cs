using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SytaNo.Services;

/// <summary>
/// Keeps the "Remember me" sign-in for session renewal. The password is protected with DPAPI for
/// the current Windows user, as SettingsService protects the SIP password.
/// </summary>
public sealed class LoginCredentialService(
    string? directory = null,
    Func<string, string>? protect = null,
    Func<string, string>? unprotect = null)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SytaNo.Login.v1");
    private readonly string _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SytaNo");
    private readonly Func<string, string> _protect = protect ?? Protect;
    private readonly Func<string, string> _unprotect = unprotect ?? Unprotect;
    private string PathName => Path.Combine(_directory, "login.json");

    /// <summary>
    /// Null when nothing is saved or the file cannot be read or decrypted.
    /// </summary>
    public (string Username, string Password)? Load()
    {
        try
        {
            if (!File.Exists(PathName)) return null;
            var stored = JsonSerializer.Deserialize<StoredCredentials>(File.ReadAllText(PathName));
            if (stored is null || string.IsNullOrWhiteSpace(stored.Username)) return null;
            return (stored.Username, _unprotect(stored.ProtectedPassword));
        }
        catch (Exception ex) when (ex is JsonException or IOException or CryptographicException or FormatException)
        {
            return null;
        }
    }

    public void Save(string username, string password)
    {
        Directory.CreateDirectory(_directory);
        // Written to a uniquely named temp file and moved over the old one, so a failed write
        // leaves the previous credentials intact.
        string temp = Path.Combine(_directory, $"login.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, JsonSerializer.Serialize(new StoredCredentials { Username = username.Trim(), ProtectedPassword = _protect(password) }));
        File.Move(temp, PathName, overwrite: true);
    }

    public void Clear()
    {
        try { if (File.Exists(PathName)) File.Delete(PathName); }
        catch (IOException) { }
    }

    private static string Protect(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
    private static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));

    private sealed class StoredCredentials
    {
        public string Username { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
    }
}
