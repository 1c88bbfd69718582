/*
 * Dialog that shows a promo code, copies it to the clipboard on request and opens the store page
 * through the shell; closing it always reports a false dialog result.
 */
using System.Diagnostics;
using System.Windows;

namespace Tortabex
{
    public partial class NewToolsPromoCodeWindow : Window
    {
        private const string StoreUrl = "https://shop.example";

        private readonly string _code;

        public NewToolsPromoCodeWindow(string promoCode)
        {
            InitializeComponent();
            // A null code is stored as empty, so one emptiness test covers both display and
            // copying; an empty code shows a placeholder instead.
            _code = promoCode ?? string.Empty;
            if (CodeTextBox != null)
            {
                CodeTextBox.Text = string.IsNullOrEmpty(_code) ? "(no code available)" : _code;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The placeholder text is never copied, and clipboard failures are swallowed.
                if (!string.IsNullOrEmpty(_code))
                {
                    Clipboard.SetText(_code);
                }
            }
            catch { }
        }

        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the OS default handler; if that fails, the
                // error is ignored and the dialog stays open.
                Process.Start(new ProcessStartInfo(StoreUrl) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
