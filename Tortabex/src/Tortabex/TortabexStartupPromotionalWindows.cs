/*
 * Shows promotional dialogs at startup: a trial offer and a new-tools offer, which can lead on to
 * a promo-code window. Suppression flags live in PixyStartupPromoRegistry. Each dialog checks or
 * sets its flag there, so a user's earlier choice decides whether the offer appears again. The
 * promo code is worked out locally from the license key; nothing is fetched.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex
{
    internal static class PixyStartupPromotionalWindows
    {
        private const string StoreUrl = "https://store.example";
        private const string TrialTelegramUrl = "https://t.me/example_store_bot?start=trial";

        // Промокод = последние 8 символов ключа (без дефисов и пробелов).
        public static string DerivePromoCodeFromLicenseKey(string licenseKey)
        {
            // Null, empty or whitespace-only keys give an empty code rather than throwing.
            if (string.IsNullOrWhiteSpace(licenseKey)) return string.Empty;
            var raw = new string(licenseKey.Where(c => c != '-' && c != ' ').ToArray());
            // For example, "ABCD-EFGH-IJKL" strips to the 12 characters "ABCDEFGHIJKL" and yields
            // "EFGHIJKL". A stripped key shorter than 8 characters is returned whole.
            return raw.Length >= 8 ? raw.Substring(raw.Length - 8) : raw;
        }

        // Предложение попробовать триал.
        public static void ShowTrialIntroDialog()
        {
            // Modal, topmost and not in the taskbar, so it blocks the caller until a button or the
            // title-bar close dismisses it.
            var win = new Window { Title = "Попробуйте Tortabex Trial", Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, Background = TortabexStyles.BackgroundBrush, ShowInTaskbar = false, Topmost = true };
            var panel = new StackPanel { Margin = new Thickness(20) };

            panel.Children.Add(new TextBlock { Text = "У вас не оплаченная лицензия Tortabex", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = TortabexStyles.PrimaryBlueBrush, Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(new TextBlock { Text = "У вас есть оплаченная лицензия Tortabex.", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = TortabexStyles.TextPrimaryBrush, Margin = new Thickness(0, 0, 0, 12) });
            panel.Children.Add(new TextBlock { Text = "Хотите попробовать Tortabex trial?", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = TortabexStyles.TextSecondaryBrush, Margin = new Thickness(0, 0, 0, 16) });

            // The choice is saved only when Yes or No is clicked while this is checked. Closing
            // the window any other way records nothing.
            var chk = new CheckBox { Content = "Не показывать это окно снова", FontSize = 12, Foreground = TortabexStyles.TextPrimaryBrush, Margin = new Thickness(0, 0, 0, 12) };
            TortabexStyles.StyleToggleSwitch(chk);
            panel.Children.Add(chk);

            var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var yesBtn = TortabexStyles.CreateStyledButton("Да", isAccent: false, height: 36, fontSize: 13);
            yesBtn.Margin = new Thickness(0, 0, 8, 0);
            yesBtn.Click += (s, ev) =>
            {
                if (chk.IsChecked == true) PixyStartupPromoRegistry.SetSuppressTrialOffer(true);
                // A failure to open the link through the shell is ignored, and the window still
                // closes.
                try { Process.Start(new ProcessStartInfo(TrialTelegramUrl) { UseShellExecute = true }); } catch { }
                win.Close();
            };
            var noBtn = TortabexStyles.CreateStyledButton("Нет", isAccent: true, height: 36, fontSize: 13);
            noBtn.Click += (s, ev) =>
            {
                if (chk.IsChecked == true) PixyStartupPromoRegistry.SetSuppressTrialOffer(true);
                win.Close();
            };

            buttonsPanel.Children.Add(yesBtn);
            buttonsPanel.Children.Add(noBtn);
            panel.Children.Add(buttonsPanel);

            win.Content = panel;
            win.ShowDialog();
        }

        // Оффер новых инструментов; при запросе скидки показывает промокод. Возвращает false, если оффер подавлен.
        public static bool ShowNewToolsUpgradeFlow(string licenseKey)
        {
            // A saved suppression flag skips the offer entirely, so no windows are shown.
            if (PixyStartupPromoRegistry.IsNewToolsOfferSuppressed()) return false;

            var promoWindow = new NewToolsPromoWindow();
            promoWindow.ShowDialog();
            // ShowDialog blocks, so the discount request is read only after the promo window has
            // closed.
            if (promoWindow.UserRequestedDiscount) ShowPromoCodeDialog(licenseKey);
            // True means the offer was displayed, whether or not a discount was requested.
            return true;
        }

        /// <summary>
        /// Окно промокода. Промокод = последние 8 символов лицензионного ключа.
        /// </summary>
        internal static void ShowPromoCodeDialog(string licenseKey)
        {
            new NewToolsPromoCodeWindow(DerivePromoCodeFromLicenseKey(licenseKey)).ShowDialog();
        }
    }
}
