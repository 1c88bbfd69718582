/*
 * Shows a modal themed message box that stands in for the standard WPF MessageBox and returns a
 * MessageBoxResult. The constructor fills the title, the message and an optional system icon, then
 * shows only the buttons the chosen MessageBoxButton value needs and can relabel them. Each button
 * handler stores a result and closes the window. The static Show method builds the dialog,
 * attaches it to the loaded main window when there is one, blocks on ShowDialog, and then reads
 * Result.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Windows.Controls;

namespace Tortabex
{
    public partial class ModernMessageBox : Window
    {
        // Result holder
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// The primary label goes to the OK or Yes button and the secondary label to Cancel or No,
        /// so the caller's wording replaces the defaults without changing which result each button
        /// returns.
        /// </summary>
        public ModernMessageBox(string message, string title, MessageBoxButton button, MessageBoxImage icon, string? primaryButtonText = null, string? secondaryButtonText = null)
        {
            InitializeComponent();

            TitleTextBlock.Text = title;
            MessageTextBlock.Text = message;

            // MessageBoxImage.None skips the lookup, and a null source leaves IconImage untouched.
            if (icon != MessageBoxImage.None)
            {
                var iconSource = GetIconSource(icon);
                if (iconSource != null)
                {
                    IconImage.Source = iconSource;
                    IconImage.Visibility = Visibility.Visible;
                }
            }

            // Every button is collapsed first, so the switch only has to turn on the buttons each
            // mode needs.
            OkButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;

            switch (button)
            {
                case MessageBoxButton.OK:
                    OkButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    OkButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
            }

            // Override default button text when caller provides labels.
            if (!string.IsNullOrEmpty(primaryButtonText))
            {
                // The visibility checks limit the label to buttons the switch turned on.
                if (OkButton.Visibility == Visibility.Visible) OkButton.Content = primaryButtonText;
                if (YesButton.Visibility == Visibility.Visible) YesButton.Content = primaryButtonText;
            }

            if (!string.IsNullOrEmpty(secondaryButtonText))
            {
                // With YesNoCancel, both Cancel and No are visible, so both get the same secondary
                // label.
                if (CancelButton.Visibility == Visibility.Visible) CancelButton.Content = secondaryButtonText;
                if (NoButton.Visibility == Visibility.Visible) NoButton.Content = secondaryButtonText;
            }

        }

        private ImageSource? GetIconSource(MessageBoxImage icon)
        {
            // The cases map each icon kind to a Windows system icon and turn its handle into a WPF
            // ImageSource.
            System.Drawing.Icon? icon_val = null;
            switch (icon)
            {
                case MessageBoxImage.Error: 
                    icon_val = System.Drawing.SystemIcons.Error;
                    break;
                case MessageBoxImage.Question: 
                    icon_val = System.Drawing.SystemIcons.Question;
                    break;
                case MessageBoxImage.Warning: 
                    icon_val = System.Drawing.SystemIcons.Warning;
                    break;
                case MessageBoxImage.Information: 
                    icon_val = System.Drawing.SystemIcons.Information;
                    break;
            }
            
            if (icon_val != null)
            {
                // Int32Rect.Empty converts the whole icon rather than a cropped region of it.
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon_val.Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            return null;
        }

        // Static helper to replicate MessageBox.Show API for easier refactoring
        public static MessageBoxResult Show(string message, string title = "Pixy", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, string? primaryButtonText = null, string? secondaryButtonText = null)
        {
            // Runs before the dialog is built.
            PixyWpfHost.Ensure();
            Pet.PixyActivity.Message(title, message);

            // Use the custom MessageBox
            var customMsgBox = new ModernMessageBox(message, title, button, icon, primaryButtonText, secondaryButtonText);
            
            try 
            {
                // WPF throws if Owner is set to a window that has not been shown, so the IsLoaded
                // check guards that case. The empty catch lets the dialog still open without an
                // owner.
                var appWindow = System.Windows.Application.Current?.MainWindow;
                if (appWindow != null && appWindow.IsLoaded)
                {
                    customMsgBox.Owner = appWindow;
                }
            } 
            catch { }

            // ShowDialog blocks until a handler calls Close. If the window is closed some other
            // way, Result keeps its default value, MessageBoxResult.None.
            customMsgBox.ShowDialog();
            return customMsgBox.Result;
        }

        /// <summary>Asks for confirmation (OK / Cancel); true when OK was chosen.</summary>
        public static bool Confirm(string message, string title = "Pixy") =>
            Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

        /// <summary>Asks a question (Yes / No); true when Yes was chosen.</summary>
        public static bool Ask(string message, string title = "Pixy") =>
            Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>
        /// The caller gets OK, Cancel from the title-bar close button, or None.
        /// </summary>
        public static MessageBoxResult ShowError(string message, string title = "Pixy") =>
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

        /// <summary>
        /// The title-bar close always reports Cancel, even in a YesNo dialog that has no Cancel
        /// button. In that case Ask compares Cancel with Yes and returns false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }
    }
}
