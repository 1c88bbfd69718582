/*
 * Dialog announcing a new tool with a discount offer. Each of its three buttons first records the
 * don't-show-again choice and then closes the dialog. Only the discount button sets
 * UserRequestedDiscount and a true dialog result for the caller to act on.
 */
using System.Windows;

namespace Tortabex
{
    public partial class NewToolsPromoWindow : Window
    {
        private const string BodyCopy = "Space Frame Generator is now part of the suite. As a thank-you for being an early supporter, you can unlock it with 35% off your next purchase.";

        /// <summary>
        /// Read by the caller after the dialog closes; it stays false unless the discount button
        /// was clicked.
        /// </summary>
        public bool UserRequestedDiscount { get; private set; }

        public NewToolsPromoWindow()
        {
            InitializeComponent();
            if (BodyText != null)
            {
                BodyText.Text = BodyCopy;
            }
        }

        private void ApplySuppressIfChecked()
        {
            // A missing checkbox, or one in the indeterminate (null) state, counts as unchecked.
            bool suppress = DontShowAgainCheckBox != null && DontShowAgainCheckBox.IsChecked.GetValueOrDefault();
            // Suppression is only ever switched on here; leaving the box unchecked does not clear
            // an earlier suppression.
            if (suppress)
            {
                PixyStartupPromoRegistry.SetSuppressNewToolsOffer(true);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySuppressIfChecked();
            DialogResult = false;
            Close();
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySuppressIfChecked();
            DialogResult = false;
            Close();
        }

        private void GetDiscountButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySuppressIfChecked();
            UserRequestedDiscount = true;
            DialogResult = true;
            Close();
        }
    }
}
