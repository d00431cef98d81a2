using SytaNo.Models;
using System.Windows;

namespace SytaNo;

public partial class SettingsWindow : Window
{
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
        // Matching ignores case, and any value other than TCP or TLS selects UDP. The indices
        // follow the order of the items in the markup.
        TransportBox.SelectedIndex = account.Transport.ToUpperInvariant() switch
        {
            "TCP" => 1,
            "TLS" => 2,
            _ => 0
        };
    }
}
