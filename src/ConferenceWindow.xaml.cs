/*
 * A dialog that asks for a mobile number to join a conference. It closes with a true result only
 * once the trimmed number passes validation.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SytaNo;

public partial class ConferenceWindow : Window
{
    public string MobileNumber => MobileBox.Text.Trim();

    public ConferenceWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => MobileBox.Focus();
    }

    private void Join_Click(object sender, RoutedEventArgs e)
    {
        var number = MobileNumber;
        // The number must be 10 digits, or 11 digits starting with 0. For example, "01234567890"
        // passes and "12345678901" fails.
        var valid = (number.Length == 10 ||
                     number.Length == 11 && number[0] == '0') &&
                    number.All(char.IsAsciiDigit);

        if (!valid)
        {
            MessageBox.Show(this, "Enter a valid 10-digit mobile number.",
                "DorbeVio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes the dialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void MobileBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Pressing Enter goes through the same validation as the Join button.
            Join_Click(sender, e);
        }
    }
}
