/*
 * Builds a modal confirmation window for a cutting operation, showing how many targets and cutters
 * were passed in and how many pairwise cut jobs that makes. The constructor loads the XAML part,
 * applies the shared window chrome with a title, then InitializeUI builds the whole visual tree in
 * code. The tree is a three-row grid: a header, a content stack with two count cards, the job
 * total and a delete switch, and a button row. The caller reads DialogResult and DeleteCutters
 * after the window closes. DeleteCutters is written only by the confirm handler, so it stays false
 * on cancel or on any other close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tortabex
{
    /// <summary>
    /// Interaction logic for FloorTracerDialog.xaml
    /// </summary>
    public partial class FloorTracerDialog : Window
    {
        /// <summary>
        /// These labels are assigned once in InitializeUI. Nothing in this class changes their text
        /// afterwards.
        /// </summary>
        private TextBlock _targetCountLabel;
        private TextBlock _cutterCountLabel;
        private TextBlock _resultLabel;
        private TextBlock _resultNoteLabel;
        /// <summary>
        /// Read by CreateButton_Click at confirm time to fill DeleteCutters.
        /// </summary>
        private CheckBox _deleteCheckbox;
        
        /// <summary>
        /// Defaults to false and has a private setter, so only the confirm handler can set it.
        /// </summary>
        public bool DeleteCutters { get; private set; }
        
        /// <summary>
        /// The counts are shown exactly as given. No check is made, so zero or negative values
        /// appear as they are.
        /// </summary>
        public FloorTracerDialog(int targetCount, int cutterCount)
        {
            // Must run before InitializeUI, because InitializeUI then sets Content and replaces
            // anything the XAML placed there.
            InitializeComponent();
            PixyWindowChrome.Apply(this, "预制楼板裁切");
            InitializeUI(targetCount, cutterCount);
        }
        
        private void InitializeUI(int targetCount, int cutterCount)
        {
            // Set up main window styling
            Background = PixyStyles.BackgroundBrush;
            
            // Create main content grid
            var mainGrid = new Grid();
            // The header row is a fixed 60 pixels, and the star row takes all remaining height.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) }); // Header
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Content
            // The Auto row is sized to the button panel placed in it below.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Buttons
            // Assigning Content makes this grid the window's single root element.
            Content = mainGrid;
            
            // Header
            var headerBorder = new Border
            {
                Background = PixyStyles.PrimaryBlueBrush
            };
            
            var headerPanel = new StackPanel { Margin = new Thickness(20, 10, 20, 10) };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "预制楼板裁切",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "确认操作",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 200, 220))
            });
            
            headerBorder.Child = headerPanel;
            // Without a row assignment every child would default to row 0 and overlap the header.
            Grid.SetRow(headerBorder, 0);
            mainGrid.Children.Add(headerBorder);
            
            // Content area
            var contentPanel = new StackPanel { Margin = new Thickness(25, 20, 25, 20) };
            Grid.SetRow(contentPanel, 1);
            mainGrid.Children.Add(contentPanel);
            
            // Count cards
            var countGrid = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            // Two equal star columns with a fixed 30-pixel gap between them. The cards go in
            // columns 0 and 2, and the arrow goes in column 1.
            countGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            countGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            countGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Target count card
            var targetCard = PixyStyles.CreateCard();
            var targetPanel = new StackPanel();
            
            var targetCountPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            targetCountPanel.Children.Add(new TextBlock
            {
                Text = "⊞",
                FontSize = 18,
                Foreground = PixyStyles.AccentRedBrush,
                Margin = new Thickness(0, 0, 10, 0)
            });
            // Kept in a field with the other labels. Its text is the count converted with the
            // current culture.
            _targetCountLabel = new TextBlock
            {
                Text = targetCount.ToString(),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = PixyStyles.TextPrimaryBrush
            };
            targetCountPanel.Children.Add(_targetCountLabel);
            targetPanel.Children.Add(targetCountPanel);
            
            // The card title comes from the shared style helper, while the subtitle below is
            // styled inline.
            targetPanel.Children.Add(PixyStyles.CreateCardHeader("待裁切楼板"));
            targetPanel.Children.Add(new TextBlock
            {
                Text = "已识别楼板 · 无梁板/叠合板",
                FontSize = 9,
                Foreground = PixyStyles.TextSecondaryBrush
            });
            
            targetCard.Child = targetPanel;
            Grid.SetColumn(targetCard, 0);
            countGrid.Children.Add(targetCard);
            
            // Arrow
            var arrowText = new TextBlock
            {
                Text = "→",
                FontSize = 16,
                Foreground = PixyStyles.PrimaryBlueBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The arrow is centred in the 30-pixel middle column between the two cards.
            Grid.SetColumn(arrowText, 1);
            countGrid.Children.Add(arrowText);
            
            // Cutter count card
            var cutterCard = PixyStyles.CreateCard();
            var cutterPanel = new StackPanel();
            
            var cutterCountPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            cutterCountPanel.Children.Add(new TextBlock
            {
                Text = "🔍",
                FontSize = 18,
                Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)),
                Margin = new Thickness(0, 0, 10, 0)
            });
            // This mirrors the target card, but uses the cutter count and an inline green brush
            // for its icon.
            _cutterCountLabel = new TextBlock
            {
                Text = cutterCount.ToString(),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = PixyStyles.TextPrimaryBrush
            };
            cutterCountPanel.Children.Add(_cutterCountLabel);
            cutterPanel.Children.Add(cutterCountPanel);
            
            cutterPanel.Children.Add(PixyStyles.CreateCardHeader("管道模型"));
            cutterPanel.Children.Add(new TextBlock
            {
                Text = "已定位管道 · 将作为裁切体",
                FontSize = 9,
                Foreground = PixyStyles.TextSecondaryBrush
            });
            
            cutterCard.Child = cutterPanel;
            Grid.SetColumn(cutterCard, 2);
            countGrid.Children.Add(cutterCard);
            
            contentPanel.Children.Add(countGrid);
            
            // Operation content
            contentPanel.Children.Add(new TextBlock
            {
                Text = "🗡  将执行",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = PixyStyles.TextSecondaryBrush,
                Margin = new Thickness(0, 0, 0, 5)
            });
            
            // Every target is paired with every cutter, so the job count is the product. For
            // example, 3 targets and 4 cutters give 12 jobs, and either count being 0 gives 0.
            int pairCount = targetCount * cutterCount;
            _resultLabel = new TextBlock
            {
                Text = $"将生成 {pairCount} 个裁切任务（楼板×管道配对）",
                FontSize = 13,
                Foreground = PixyStyles.TextPrimaryBrush
            };
            contentPanel.Children.Add(_resultLabel);
            
            // Shows the same product with both factors spelled out, for example "3 … × 4 … = 12
            // …".
            _resultNoteLabel = new TextBlock
            {
                Text = $"{targetCount} 块楼板 × {cutterCount} 段管道 = {pairCount} 个裁切任务",
                FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush,
                Margin = new Thickness(0, 2, 0, 0)
            };
            contentPanel.Children.Add(_resultNoteLabel);
            
            // Divider
            contentPanel.Children.Add(new Separator
            {
                Margin = new Thickness(0, 20, 0, 20),
                Background = PixyStyles.CardBorderBrush
            });
            
            // Delete checkbox
            _deleteCheckbox = new CheckBox
            {
                Content = "裁切完成后删除管道",
                IsChecked = false,
                FontSize = 13,
                Foreground = PixyStyles.TextPrimaryBrush
            };
            PixyStyles.StyleCheckboxAsSwitch(_deleteCheckbox);
            contentPanel.Children.Add(_deleteCheckbox);
            
            // Buttons
            var buttonPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 25)
            };
            // Placed in the Auto row, so the row height follows the 40-pixel buttons plus the
            // 25-pixel bottom margin.
            Grid.SetRow(buttonPanel, 2);
            mainGrid.Children.Add(buttonPanel);
            
            // The confirm button comes from the shared factory, and only its width is overridden
            // here.
            var createBtn = PixyStyles.CreateStyledButton("⊞ 开始裁切");
            createBtn.Width = 160;
            createBtn.Click += CreateButton_Click;
            buttonPanel.Children.Add(createBtn);
            
            // Built by hand with transparent background and border, so it reads as a secondary
            // action next to the styled confirm button.
            var cancelBtn = new Button
            {
                Content = "取消",
                Width = 100,
                Height = 40,
                Margin = new Thickness(15, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Foreground = PixyStyles.TextSecondaryBrush,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            cancelBtn.Click += CancelButton_Click;
            buttonPanel.Children.Add(cancelBtn);
        }
        
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool. Comparing it to true maps both unchecked and
            // indeterminate to false.
            DeleteCutters = _deleteCheckbox.IsChecked == true;
            // On a window opened with ShowDialog, setting DialogResult makes ShowDialog return
            // true to the caller. DeleteCutters is set first, so it is ready when the caller reads
            // it.
            DialogResult = true;
            Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns false to the caller and leaves DeleteCutters at its default of false.
            DialogResult = false;
            Close();
        }
    }
}
