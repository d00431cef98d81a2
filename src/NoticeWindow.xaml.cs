/*
 * Shows a modal notice over an owner window and returns true only when the user presses the
 * confirm button, which sets DialogResult through Confirm_Click; the error variant recolors the
 * icon badge and glyph.
 */
using System.Windows;
using System.Windows.Media;

namespace SytaNo;

public partial class NoticeWindow : Window
{
    public NoticeWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ConfirmButton.Focus();
    }

    public static bool ShowNotice(
        Window owner,
        string title,
        string message,
        bool isError = false,
        string action = "Got it")
    {
        var notice = new NoticeWindow { Owner = owner };
        notice.HeadingText.Text = title;
        notice.MessageText.Text = message;
        notice.ConfirmButton.Content = action;

        if (isError)
        {
            notice.IconBadge.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
            notice.IconText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        }

        // Closing the window any other way leaves DialogResult not true, so this returns false.
        return notice.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
