/*
 * Stores a SIP account in settings.json under a per-user application-data folder, unless a
 * directory is passed in. The password is encrypted with Windows DPAPI in current-user scope plus
 * fixed entropy, then kept as Base64. The constructor can swap in other protect and unprotect
 * delegates. Load returns a default account when no file exists and turns read, decode and decrypt
 * errors into one InvalidOperationException. Save validates the account, then writes a temporary
 * file and moves it over the target.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaNo.Models;

namespace SytaNo.Services;

public sealed class SettingsService(
    string? directory = null,
    Func<string, string>? protect = null,
    Func<string, string>? unprotect = null)
{
    /// <summary>
    /// Save and Load must use the same entropy. If it changes, existing passwords fail to decrypt,
    /// and Load reports that as unreadable settings.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SytaNo.Settings.v1");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SytaNo");
    private readonly Func<string, string> _protect = protect ?? Protect;
    private readonly Func<string, string> _unprotect = unprotect ?? Unprotect;
    private string PathName => Path.Combine(_directory, "settings.json");

    public SipAccount Load()
    {
        Directory.CreateDirectory(_directory);
        if (!File.Exists(PathName)) return new SipAccount();
        try
        {
            // A file containing the JSON literal null deserializes to null, so it yields a default
            // account instead of failing.
            var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(PathName), JsonOptions) ?? new StoredSettings();
            return stored.ToAccount(_unprotect(stored.ProtectedPassword));
        }
        catch (Exception ex) when (ex is JsonException or IOException or CryptographicException or FormatException)
        {
            throw new InvalidOperationException("Saved SIP settings could not be read. Open Settings and save them again.", ex);
        }
    }

    public void Save(SipAccount account)
    {
        var errors = account.Validate();
        if (errors.Count > 0) throw new ValidationException(string.Join(Environment.NewLine, errors));
        Directory.CreateDirectory(_directory);
        // A failed write leaves only an orphan temp file. The existing settings.json stays
        // untouched until the Move.
        string temp = Path.Combine(_directory, $"settings.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, JsonSerializer.Serialize(StoredSettings.From(account, _protect(account.Password)), JsonOptions));
        File.Move(temp, PathName, overwrite: true);
    }

    public void Clear()
    {
        // Only IOException is swallowed. Access-denied errors still reach the caller.
        try { if (File.Exists(PathName)) File.Delete(PathName); }
        catch (IOException) { }
    }

    /// <summary>
    /// An empty password is stored as an empty string without encryption, and Unprotect maps it
    /// straight back.
    /// </summary>
    private static string Protect(string value) => value.Length == 0 ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
    private static string Unprotect(string value) => value.Length == 0 ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));

    private sealed class StoredSettings
    {
        public string SipServer { get; set; } = "";
        public int SipPort { get; set; } = 5060;
        public string Transport { get; set; } = "UDP";
        public string Username { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        public string DisplayName { get; set; } = "DorbeVio";
        public int RegistrationExpirySeconds { get; set; } = 14400;

        public SipAccount ToAccount(string password) => new()
        {
            SipServer = SipServer, SipPort = SipPort, Transport = Transport, Username = Username,
            Password = password, DisplayName = DisplayName, RegistrationExpirySeconds = RegistrationExpirySeconds
        };

        /// <summary>
        /// Server, username and display name are trimmed and transport is upper-cased on save.
        /// ToAccount copies values back unchanged.
        /// </summary>
        public static StoredSettings From(SipAccount a, string password) => new()
        {
            SipServer = a.SipServer.Trim(), SipPort = a.SipPort, Transport = a.Transport.ToUpperInvariant(),
            Username = a.Username.Trim(), ProtectedPassword = password, DisplayName = a.DisplayName.Trim(),
            RegistrationExpirySeconds = a.RegistrationExpirySeconds
        };
    }
}
