/*
 * Tests cover the three settings stores and SipAccount validation, each in a fresh temporary
 * directory that Dispose deletes along with everything written to it. The stores get Protect and
 * Unprotect delegates, so a test can check that the password is absent from the JSON file and
 * still comes back on load. Each test writes through one store, reads or corrupts the file it
 * produced, then loads again to see how bad input is handled.
 */
using System.ComponentModel.DataAnnotations;
using SytaNo.Models;
using SytaNo.Services;

namespace SytaNo.Tests;

/// <summary>
/// Saved settings, API address, remembered sign-in and SIP account rules. DPAPI is Windows-only, so
/// the stores get a reversible protector here.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory and no file
    /// carries over to another test.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Adds a "p:" prefix to base64 text, so "secret" is stored as "p:c2VjcmV0" and the plain word
    /// never appears in the file.
    /// </summary>
    private static string Protect(string value) => "p:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// Throws FormatException for any value without the prefix, so the hand-written "not protected"
    /// and "plain" passwords below cannot be read back.
    /// </summary>
    private static string Unprotect(string value) =>
        System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value.StartsWith("p:") ? value[2..] : throw new FormatException()));

    /// <summary>
    /// The server and username defaults have surrounding spaces so the save/load test can show they
    /// come back trimmed. Port 5070 and TCP differ from the values the registrar test gets when
    /// nothing is set.
    /// </summary>
    private static SipAccount Account(string server = " pbx.local ", string transport = "TCP") => new()
    {
        SipServer = server, SipPort = 5070, Transport = transport, Username = " 1001 ", Password = "secret", DisplayName = "Agent"
    };

    [Fact]
    public void SettingsService_SavesAProtectedPassword_AndLoadsTheTrimmedAccount()
    {
        var settings = new SettingsService(_directory, Protect, Unprotect);
        // With nothing saved yet, Load returns an account with an empty server instead of
        // throwing.
        Assert.Equal("", settings.Load().SipServer);

        settings.Save(Account());

        // The raw file must not contain the plain password, which shows the protector ran before
        // writing.
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(_directory, "settings.json")));
        var loaded = settings.Load();
        Assert.Equal(("pbx.local", 5070, "TCP", "1001", "secret"), (loaded.SipServer, loaded.SipPort, loaded.Transport, loaded.Username, loaded.Password));
        settings.Clear();
        Assert.Equal("", settings.Load().Username);
    }

    [Fact]
    public void SettingsService_RefusesAnInvalidAccountWithoutTouchingTheSavedOne_AndReportsAnUnreadableFile()
    {
        var settings = new SettingsService(_directory, Protect, Unprotect);
        settings.Save(Account());

        // An empty server fails validation, and the next assertion shows the earlier saved file
        // was not overwritten.
        Assert.Throws<ValidationException>(() => settings.Save(Account(server: "")));
        Assert.Equal("pbx.local", settings.Load().SipServer);

        File.WriteAllText(Path.Combine(_directory, "settings.json"), """{"SipServer":"pbx","ProtectedPassword":"not protected"}""");
        // Unprotect throws on the unprefixed password, and SettingsService reports this as
        // InvalidOperationException instead of returning defaults, unlike the login store.
        var unreadable = Assert.Throws<InvalidOperationException>(settings.Load);
        Assert.Contains("could not be read", unreadable.Message);
    }

    [Fact]
    public void ApiSettingsService_FallsBackToTheDefault_AndSavesOnlyTheAuthority()
    {
        var api = new ApiSettingsService(_directory);
        // With no api.json present, LoadBaseUrl returns the built-in default address.
        Assert.Equal("https://dialer.example", api.LoadBaseUrl());

        // Only scheme, host and port are kept, so the /api/auth/login path is dropped, as
        // reloading through a new instance shows.
        api.SaveBaseUrl(new Uri("https://127.0.0.1:5443/api/auth/login"));
        Assert.Equal("https://127.0.0.1:5443", new ApiSettingsService(_directory).LoadBaseUrl());

        File.WriteAllText(Path.Combine(_directory, "api.json"), "{ not json");
        // Malformed JSON falls back to the default instead of throwing.
        Assert.Equal("https://dialer.example", api.LoadBaseUrl());
    }

    [Fact]
    public void LoginCredentialService_SavesLoadsAndClears_AndGivesNullForAnUnreadableFile()
    {
        var credentials = new LoginCredentialService(_directory, Protect, Unprotect);
        Assert.Null(credentials.Load());

        credentials.Save("asha", "asha-pass-1");
        Assert.DoesNotContain("asha-pass-1", File.ReadAllText(Path.Combine(_directory, "login.json")));
        Assert.Equal(("asha", "asha-pass-1"), credentials.Load());

        File.WriteAllText(Path.Combine(_directory, "login.json"), """{"Username":"asha","ProtectedPassword":"plain"}""");
        // An unreadable protected password here gives null rather than an exception.
        Assert.Null(credentials.Load());
        credentials.Clear();
        Assert.False(File.Exists(Path.Combine(_directory, "login.json")));
    }

    [Fact]
    public void SipAccount_ValidatesEveryRule_AndBuildsTheRegistrar()
    {
        Assert.Empty(Account().Validate());
        // The five fields set here (empty server, port 0, lowercase "udp", empty username,
        // 30-second expiry) are each expected to be rejected, giving exactly five errors.
        var invalid = new SipAccount { SipServer = "", SipPort = 0, Transport = "udp", Username = "", RegistrationExpirySeconds = 30 };
        Assert.Equal(5, invalid.Validate().Count);

        // TLS selects the sips scheme with a lowercase transport parameter. With only a server
        // set, the defaults give port 5060 and udp.
        Assert.Equal("sips:pbx:5061;transport=tls", new SipAccount { SipServer = "pbx", SipPort = 5061, Transport = "TLS" }.Registrar);
        Assert.Equal("sip:pbx:5060;transport=udp", new SipAccount { SipServer = "pbx" }.Registrar);
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);
}
