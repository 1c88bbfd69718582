/*
 * Shows the install outcome on the final page: whenever the page becomes visible it reads
 * MainWindow.InstallSucceeded and switches the icon, colours, headline, text and hint box between
 * success and failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PixyInstaller.Views
{
    public partial class FinishPage : UserControl
    {
        private readonly MainWindow _main;

        public FinishPage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            // Configure is not called in the constructor; it runs each time the page turns
            // visible, so the outcome is read only after OnInstallFinished has set it.
            IsVisibleChanged += (_, _) => { if (IsVisible) Configure(); };
        }

        private void Configure()
        {
            if (_main.InstallSucceeded)
            {
                IconCircle.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
                IconText.Text         = "✓";
                IconText.Foreground   = (Brush)Application.Current.Resources["SuccessBrush"];
                TxtHeadline.Text      = "Installation Complete!";
                TxtSubtext.Text       = "Pixy has been successfully installed on your computer.";
                HintBox.Visibility    = Visibility.Visible;
            }
            else
            {
                IconCircle.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE));
                IconText.Text         = "✕";
                IconText.Foreground   = (Brush)Application.Current.Resources["ErrorBrush"];
                TxtHeadline.Text      = "Installation Failed";
                TxtSubtext.Text       = "An error occurred during installation. Please check the log on the previous screen and try again, or contact support@help.example.";
                HintBox.Visibility    = Visibility.Collapsed;
            }
        }
    }
}
