/*
 * Builds a small fixed-size window in code that asks where a theme should be applied and reports
 * the answer through SelectedOption and DialogResult. The constructor lays out a card holding a
 * nine-row grid whose even rows carry content and whose odd rows are fixed spacers. Each of the
 * two choice buttons stores its option, sets DialogResult to true and closes the window, while
 * Cancel sets DialogResult to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tortabex
{
    /// <summary>
    /// Custom target selection dialog for Apply Theme wizard
    /// </summary>
    public class TargetSelectionDialog : Window
    {
        /// <summary>
        /// Only the two choice buttons assign this. After Cancel or a title-bar close it keeps the
        /// enum's default value, so read it only when ShowDialog returned true.
        /// </summary>
        public TargetOption SelectedOption { get; private set; }

        public TargetSelectionDialog(string themeName)
        {
            this.Title = "Apply Theme";
            this.Width = 420;
            this.Height = 300;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.NoResize;
            this.Background = PixyStyles.BackgroundBrush;

            // === MAIN CONTAINER ===
            var mainBorder = PixyStyles.CreateCard();
            mainBorder.Margin = new Thickness(16);

            // Rows 1, 3, 5 and 7 are fixed spacers of 5, 20, 10 and 25 pixels. The header added
            // below gets no Grid.SetRow call and so falls into row 0.
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) }); // Spacer
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Text
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) }); // Spacer
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // View Templates Button
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) }); // Spacer
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Individual Views Button
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) }); // Spacer
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Cancel

            // Header
            mainGrid.Children.Add(PixyStyles.CreateCardHeader("Where to Apply Theme?"));

            // Theme info
            var lblTheme = new TextBlock
            {
                Text = $"Theme: {themeName}",
                FontSize = 12,
                Foreground = PixyStyles.TextSecondaryBrush
            };
            Grid.SetRow(lblTheme, 2);
            mainGrid.Children.Add(lblTheme);

            // View Templates Button
            var btnViewTemplates = PixyStyles.CreateStyledButton("View Templates", false, 42, 13);
            btnViewTemplates.Click += (s, e) =>
            {
                // The option is stored before DialogResult so that it is already set when
                // ShowDialog returns to the caller.
                SelectedOption = TargetOption.ViewTemplates;
                // In WPF, assigning DialogResult works only for a window opened with ShowDialog;
                // on a window opened with Show this throws InvalidOperationException.
                DialogResult = true;
                Close();
            };
            Grid.SetRow(btnViewTemplates, 4);
            mainGrid.Children.Add(btnViewTemplates);

            // Individual Views Button
            var btnIndividualViews = PixyStyles.CreateStyledButton("Individual Views", false, 42, 13);
            btnIndividualViews.Click += (s, e) =>
            {
                SelectedOption = TargetOption.IndividualViews;
                DialogResult = true;
                Close();
            };
            Grid.SetRow(btnIndividualViews, 6);
            mainGrid.Children.Add(btnIndividualViews);

            // Cancel Button
            var btnCancel = PixyStyles.CreateStyledButton("Cancel", true, 36, 12);
            btnCancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            btnCancel.Width = 100;
            btnCancel.Click += (s, e) =>
            {
                // False tells the caller that nothing was chosen, and SelectedOption is left
                // untouched.
                DialogResult = false;
                Close();
            };
            Grid.SetRow(btnCancel, 8);
            mainGrid.Children.Add(btnCancel);

            mainBorder.Child = mainGrid;
            this.Content = mainBorder;
        }
    }
}
