/*
 * A sign-in dialog. The constructor pre-fills the server address and any remembered username and
 * password. Every button handler goes through RunRequestAsync, which parses the server box, builds
 * an API client for that single request, disables the clicked button meanwhile, and shows the
 * listed failure types as error notices. Only a successful sign-in closes the dialog: it stores
 * the SIP account, the API address and the credential choice, then sets Session and DialogResult.
 * The reset, registration and WhatsApp handlers only show a notice or open a link.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SytaNo.Models;
using SytaNo.Services;

namespace SytaNo;

public partial class LoginWindow : Window
{
    private readonly ApiSettingsService _apiSettings = new();
    private readonly LoginCredentialService _credentials = new();

    /// <summary>
    /// Set only by a successful sign-in, just before the dialog closes with true.
    /// </summary>
    public AppSession? Session { get; private set; }

    public LoginWindow()
    {
        // Must run before the named controls below are touched, because it creates them.
        InitializeComponent();
        ServerBox.Text = _apiSettings.LoadBaseUrl();
        // Load gives null when no file exists or it cannot be read or decrypted. In that case the
        // fields stay empty and Remember me stays unticked.
        if (_credentials.Load() is { } saved)
        {
            UsernameBox.Text = saved.Username;
            PasswordBox.Password = saved.Password;
            RememberMeBox.IsChecked = true;
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // The username is trimmed but the password is not, so leading or trailing spaces count as
        // part of the password.
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        // Checked before any client is built, so empty fields never reach the server.
        if (username.Length == 0 || password.Length == 0)
        {
            NoticeWindow.ShowNotice(this, "Sign-in failed", "Enter your username and password.", isError: true);
            return;
        }

        await RunRequestAsync(SignInButton, "Sign-in failed", async api =>
        {
            // If this call throws, none of the saves below run, and RunRequestAsync shows the
            // error.
            var (session, account) = await api.LoginAndGetSipAccountAsync(username, password, CancellationToken.None);
            // MainWindow registers from the saved SIP account.
            new SettingsService().Save(account);
            // Stores the address the session reports rather than the raw box text.
            _apiSettings.SaveBaseUrl(session.ApiBaseUri);
            // An unticked box deletes any previously remembered credentials, so unticking makes
            // the app forget them.
            if (RememberMeBox.IsChecked == true) _credentials.Save(username, password);
            else _credentials.Clear();
            // Session is set before DialogResult because setting DialogResult to true closes a
            // modal dialog, and the caller then reads Session.
            Session = session;
            DialogResult = true;
        });
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
        => await RunRequestAsync(SendCodeButton, "The reset code could not be sent", async api =>
            NoticeWindow.ShowNotice(this, "Reset code",
                await api.RequestPasswordResetCodeAsync(ResetUsernameBox.Text.Trim(), CancellationToken.None)));

    /// <summary>
    /// Both new-password fields are sent as typed; no match or length check happens locally.
    /// </summary>
    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
        => await RunRequestAsync(ResetPasswordButton, "The password could not be reset", async api =>
            NoticeWindow.ShowNotice(this, "Password reset",
                await api.CompletePasswordResetAsync(ResetUsernameBox.Text.Trim(), ResetCodeBox.Text.Trim(),
                    NewPasswordBox.Password, ConfirmPasswordBox.Password, CancellationToken.None)));

    private async void Register_Click(object sender, RoutedEventArgs e)
        => await RunRequestAsync(RegisterButton, "Registration failed", async api =>
        {
            // Phone and notes are optional and go as null when blank.
            var result = await api.RegisterOrganizationAsync(OrganizationNameBox.Text.Trim(),
                AdministratorNameBox.Text.Trim(), AdministratorEmailBox.Text.Trim(),
                string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim(),
                string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                CancellationToken.None);
            // The notice title joins the server's status to the word, for example "Registration
            // PENDING".
            NoticeWindow.ShowNotice(this, "Registration " + result.Status, result.Message);
        });

    private async void WhatsAppSupport_Click(object sender, RoutedEventArgs e)
        => await RunRequestAsync(WhatsAppButton, "Support could not be reached", async api =>
        {
            var support = await api.GetWhatsAppSupportConfigurationAsync(CancellationToken.None);
            // Keeps only ASCII digits for the wa.me link, so "+1 (555) 010-0199" becomes
            // "15550100199".
            var digits = new string(support.Number.Where(char.IsAsciiDigit).ToArray());
            // A disabled setting or a number with no digits gives a notice instead of opening a
            // link.
            if (!support.Enabled || digits.Length == 0)
            {
                NoticeWindow.ShowNotice(this, "WhatsApp support", "WhatsApp support is not available at the moment.");
                return;
            }
            // UseShellExecute is needed for Process.Start to open a URL in the default browser.
            Process.Start(new ProcessStartInfo("https://wa.me/" + digits) { UseShellExecute = true });
        });

    /// <summary>
    /// Builds one API client from the address in the box for this request and disposes it after.
    /// The button is disabled while the request runs; failures, including an address the client
    /// refuses, are shown rather than thrown.
    /// </summary>
    private async Task RunRequestAsync(Button button, string failureTitle, Func<DorbeVioApiClient, Task> request)
    {
        button.IsEnabled = false;
        try
        {
            // An unparseable address is thrown as ArgumentException so the catch below reports it
            // like any other failure.
            if (!Uri.TryCreate(ServerBox.Text.Trim(), UriKind.Absolute, out var baseUri))
                throw new ArgumentException("Enter the server address, for example https://dialer.example.");
            // The client is disposed when the request finishes, whether or not it throws.
            using var api = new DorbeVioApiClient(baseUri);
            await request(api);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or ArgumentException
            or TaskCanceledException or IOException)
        {
            // The handler's own title is shown above the exception message; exception types
            // outside the filter are not caught here.
            NoticeWindow.ShowNotice(this, failureTitle, ex.Message, isError: true);
        }
        finally { button.IsEnabled = true; }
    }
}
