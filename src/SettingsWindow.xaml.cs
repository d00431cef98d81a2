/*
 * Edits a SIP account in a dialog. The constructor copies the account into the input fields, and
 * Save_Click builds a new account from them and validates it. On success it publishes the account
 * through Account and closes with DialogResult true.
 */
using SytaNo.Models;
using System.Windows;
using System.Windows.Controls;

namespace SytaNo;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Holds the account passed in until a successful save replaces it; a cancelled dialog leaves
    /// the original here.
    /// </summary>
    public SipAccount Account { get; private set; }

    public SettingsWindow(SipAccount account)
    {
        InitializeComponent();
        Account = account;
        ServerBox.Text = account.SipServer;
        PortBox.Text = account.SipPort.ToString();
        UsernameBox.Text = account.Username;
        PasswordBox.Password = account.Password;
        DisplayNameBox.Text = account.DisplayName;
        // Transport is matched case-insensitively: TCP selects index 1, TLS index 2, and any other
        // value index 0.
        TransportBox.SelectedIndex = account.Transport.ToUpperInvariant() switch
        {
            "TCP" => 1,
            "TLS" => 2,
            _ => 0
        };
    }

    /// <summary>
    /// The window stays open while the port is not a number or the account has validation errors.
    /// The registration expiry is kept from the account the window was opened with.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(PortBox.Text.Trim(), out var port))
        {
            MessageBox.Show(this, "Port must be a number.", "DorbeVio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Every text field except the password is trimmed. With no transport item selected, the
        // value falls back to UDP.
        var account = new SipAccount
        {
            SipServer = ServerBox.Text.Trim(),
            SipPort = port,
            Transport = (TransportBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "UDP",
            Username = UsernameBox.Text.Trim(),
            Password = PasswordBox.Password,
            DisplayName = DisplayNameBox.Text.Trim(),
            RegistrationExpirySeconds = Account.RegistrationExpirySeconds
        };
        var errors = account.Validate();
        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, errors), "DorbeVio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Account = account;
        DialogResult = true;
    }
}
