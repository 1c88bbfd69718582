/*
 * A modal WPF window for choosing four RGB colors (walls, roofs, floors, accents), a filter option
 * and a map of category groups. Callers read these through the public properties after ShowDialog
 * returns true. Colors arrive from built-in presets in ThemePresets, from user presets loaded and
 * saved through ThemePresets, from a saved ThemeWindowState, from a color dialog, or from typed
 * hex codes, and each path writes the color fields and refreshes the swatches and labels.
 * Selecting a category repopulates the preset combo and selects its first row, which loads that
 * preset, so one selection cascades into a full color change. A side panel, toggled together with
 * the window width, lists user presets for loading, renaming and deleting, and the window position
 * is kept in a static field between openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tortabex
{
    public class TempFXWindow : Window
    {
        /// <summary>
        /// Each color is a three-byte array read as red, green, blue at indexes 0, 1 and 2. It
        /// stays null until a preset, a saved state or the color picker supplies one; the hex
        /// handlers ignore input while their color is null, and Apply_Click refuses to close with
        /// any of the four still null.
        /// </summary>
        private byte[] _wallsColor;
        private byte[] _roofsColor;
        private byte[] _floorsColor;
        private byte[] _accentColor;
        /// <summary>
        /// Name of the last preset loaded or restored; the state constructor shows it as "Last
        /// used" text.
        /// </summary>
        private string _selectedThemeName;
        /// <summary>
        /// Maps each group key to a list of names. Whenever it is filled from defaults, a saved
        /// state or a preset, a new dictionary with copied lists is built, so this window owns its
        /// lists rather than sharing the source's.
        /// </summary>
        private Dictionary<string, System.Collections.Generic.List<string>> _categoryAssignments;
        /// <summary>
        /// User presets keyed by name. They are loaded once at construction and written back in
        /// full through ThemePresets.SaveUserPresets after every save, rename and delete.
        /// </summary>
        private Dictionary<string, ColorPreset> _userPresets;

        /// <summary>
        /// Category key for which the preset combo shows only a placeholder row instead of presets.
        /// </summary>
        private const string NoneCategoryName = "None";
        /// <summary>
        /// Records the category of the last category or preset selection; user presets record
        /// "Custom".
        /// </summary>
        private string _selectedCategoryForPresets = NoneCategoryName;

        /// <summary>
        /// Re-entrancy guard. It is true while code writes to the hex boxes or refreshes a swatch
        /// from parsed hex, so the TextChanged handlers ignore text changes that the code itself
        /// causes.
        /// </summary>
        private bool _isUpdatingFromHex = false;

        /// <summary>
        /// The three selection handlers return early while this is true.
        /// </summary>
        private bool _isInitializing = false;
        /// <summary>
        /// Whether the preset management panel is shown; ExpandButton_Click flips it.
        /// </summary>
        private bool _isExpanded = false;
        /// <summary>
        /// Window widths for the two panel states; the 300-unit difference holds the 12-unit gap
        /// column and the 280-unit panel column opened by ExpandButton_Click.
        /// </summary>
        private const double COLLAPSED_WIDTH = 500;
        private const double EXPANDED_WIDTH = 800;

        /// <summary>
        /// Card in the third content column holding the saved-preset list and its buttons; it stays
        /// collapsed until the panel is expanded.
        /// </summary>
        private Border _previewContainer;
        /// <summary>
        /// Spacer column between the main column and the panel, 0 wide when collapsed and 12 when
        /// expanded.
        /// </summary>
        private ColumnDefinition _previewColumn;
        /// <summary>
        /// Column holding _previewContainer, 0 wide when collapsed and 280 when expanded.
        /// </summary>
        private ColumnDefinition _presetPanelColumn;
        private Button _expandButton;

        /// <summary>
        /// The category combo drives the preset combo; the preset combo's selection loads colors.
        /// </summary>
        private ComboBox _themeCategoryCombo;
        private ComboBox _themeDescriptionCombo;
        private TextBlock _descriptionText;
        /// <summary>
        /// Swatches show each color; a left click opens the color picker for that slot.
        /// </summary>
        private Border _wallsColorPreview;
        private Border _roofsColorPreview;
        private Border _floorsColorPreview;
        private Border _accentColorPreview;
        /// <summary>
        /// Decimal "r, g, b" labels under each swatch.
        /// </summary>
        private TextBlock _wallsColorText;
        private TextBlock _roofsColorText;
        private TextBlock _floorsColorText;
        private TextBlock _accentColorText;
        /// <summary>
        /// Hex inputs; valid six-digit text replaces the matching color as it is typed.
        /// </summary>
        private TextBox _wallsHexInput;
        private TextBox _roofsHexInput;
        private TextBox _floorsHexInput;
        private TextBox _accentHexInput;
        /// <summary>
        /// Checkbox styled as a toggle switch, read through ApplyFilter.
        /// </summary>
        private CheckBox _applyFilterToggle;

        /// <summary>
        /// Lists user presets as "name - description" rows, or one placeholder row when none exist.
        /// </summary>
        private ListBox _presetsListBox;

        /// <summary>
        /// The setters are private, so outside code only reads the chosen values, normally after
        /// ShowDialog returns true.
        /// </summary>
        public byte[] WallsColor
        {
            get => _wallsColor;
            private set => _wallsColor = value;
        }

        public byte[] RoofsColor
        {
            get => _roofsColor;
            private set => _roofsColor = value;
        }

        public byte[] FloorsColor
        {
            get => _floorsColor;
            private set => _floorsColor = value;
        }

        public byte[] AccentColor
        {
            get => _accentColor;
            private set => _accentColor = value;
        }

        public string SelectedThemeName
        {
            get => _selectedThemeName;
            private set => _selectedThemeName = value;
        }

        /// <summary>
        /// Returns true when the toggle does not exist yet or its IsChecked is null
        /// (indeterminate); otherwise it returns the checked state.
        /// </summary>
        public bool ApplyFilter => _applyFilterToggle?.IsChecked ?? true;

        /// <summary>
        /// Replaced as a whole by the advanced dialog, by presets and by a saved state. Outside
        /// code receives the dictionary itself, not a copy.
        /// </summary>
        public Dictionary<string, List<string>> CategoryAssignments
        {
            get => _categoryAssignments;
            private set => _categoryAssignments = value;
        }

        /// <summary>
        /// Order matters. InitializeUI creates the controls that the next calls fill, and
        /// PopulateThemeCategories selects the first category. That selection cascades through
        /// UpdatePresetsForCategory into ThemeDescriptionCombo_SelectionChanged, so the first
        /// preset of that category is loaded if it lists one.
        /// </summary>
        public TempFXWindow()
        {
            this.Title = "TempFX - Safe 2D Rendering";
            // Width is fixed by the two width constants while height follows content. With manual
            // startup and no Left set, centering is left to Window_Loaded.
            this.Width = COLLAPSED_WIDTH;
            this.SizeToContent = SizeToContent.Height;
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.ResizeMode = ResizeMode.NoResize;
            this.Background = PixyStyles.BackgroundBrush;

            // Must run before the combos are filled, because the cascade started by
            // PopulateThemeCategories looks names up in _userPresets.
            _userPresets = ThemePresets.LoadUserPresets();

            // Copies each default list so this window holds its own lists rather than the ones in
            // ThemePresets.DefaultCategoryAssignments.
            _categoryAssignments = new Dictionary<string, List<string>>();
            foreach (var group in ThemePresets.DefaultCategoryAssignments)
            {
                _categoryAssignments[group.Key] = new List<string>(group.Value);
            }

            InitializeUI();
            PopulateThemeCategories();
            UpdatePresetsList();

            // Loaded centers a window that has no position yet; Closing stores the position for
            // the next window.
            this.Loaded += Window_Loaded;
            this.Closing += Window_Closing;
        }

        // Static storage for window placement (persists during Revit session)
        private static WindowPlacementState _lastPlacement;

        /// <summary>
        /// Shared by every instance in the process. Each window writes it on closing, and only the
        /// constructor that takes a previous state reads it, so the last closed window decides
        /// where the next such window opens.
        /// </summary>
        public static WindowPlacementState LastPlacement
        {
            get => _lastPlacement;
            private set => _lastPlacement = value;
        }

        /// <summary>
        /// Captures the current window placement state.
        /// </summary>
        public WindowPlacementState CapturePlacement()
        {
            // Snapshot of the current bounds and state, built fresh on each call.
            return new WindowPlacementState
            {
                Left = Left,
                Top = Top,
                Width = Width,
                Height = Height,
                WindowState = WindowState
            };
        }

        /// <summary>
        /// Applies a saved window placement state.
        /// </summary>
        private void ApplyPlacement(WindowPlacementState placement)
        {
            // A null placement leaves size and position as they are.
            if (placement == null) return;

            // Size is applied first because the clamping below uses Width and Height.
            Width = placement.Width;
            Height = placement.Height;

            // Ensure window is visible on screen
            var screenWidth = System.Windows.SystemParameters.WorkArea.Width;
            var screenHeight = System.Windows.SystemParameters.WorkArea.Height;
            var screenLeft = System.Windows.SystemParameters.WorkArea.Left;
            var screenTop = System.Windows.SystemParameters.WorkArea.Top;

            double left = placement.Left;
            double top = placement.Top;

            // Clamp to visible screen area
            if (left < screenLeft) left = screenLeft;
            if (top < screenTop) top = screenTop;
            // Right and bottom are clamped after left and top, so a window larger than the work
            // area ends with its right or bottom edge aligned and starts before the work area.
            // Example: work area left 0 and width 1920, Width 500, saved Left 1700. Since 1700 +
            // 500 = 2200 > 1920, left becomes 1920 - 500 = 1420.
            if (left + Width > screenLeft + screenWidth) left = screenLeft + screenWidth - Width;
            if (top + Height > screenTop + screenHeight) top = screenTop + screenHeight - Height;

            Left = left;
            Top = top;
            // The saved window state is applied last, after size and position.
            WindowState = placement.WindowState;
        }

        /// <summary>
        /// Constructor with previous window state
        /// </summary>
        public TempFXWindow(ThemeWindowState lastState) : this()
        {
            // Restore window position from last session
            if (LastPlacement != null)
            {
                // The parameterless constructor has already run, so the placement and state
                // applied here override whatever the first-preset cascade loaded.
                ApplyPlacement(LastPlacement);
            }

            // The color arrays are taken by reference from lastState, not cloned, while category
            // assignments are copied. A null lastState keeps the auto-loaded preset.
            if (lastState != null)
            {
                SelectedThemeName = lastState.SelectedThemeName;
                WallsColor = lastState.WallsColor;
                RoofsColor = lastState.RoofsColor;
                FloorsColor = lastState.FloorsColor;
                AccentColor = lastState.AccentColor;

                // With no saved assignments, those from the defaults or from the auto-loaded
                // preset stay in place.
                if (lastState.CategoryAssignments != null)
                {
                    _categoryAssignments = new Dictionary<string, List<string>>();
                    foreach (var kvp in lastState.CategoryAssignments)
                    {
                        _categoryAssignments[kvp.Key] = new List<string>(kvp.Value);
                    }
                }
                // Refreshes swatches, labels and hex boxes from the restored colors; it does
                // nothing when the restored walls color is null.
                UpdateColorPanelsFromState();

                if (!string.IsNullOrEmpty(SelectedThemeName))
                {
                    // Replaces the description that the auto-loaded preset wrote.
                    _descriptionText.Text = "Last used: " + SelectedThemeName;
                }
            }
        }

        /// <summary>
        /// Builds the whole control tree in code: a five-row main grid holding the title, a
        /// three-column content grid, the Apply/Cancel row and the preset button row. It assigns
        /// every named control field the handlers use, so it must run before any method touches
        /// those fields.
        /// </summary>
        private void InitializeUI()
        {
            Grid mainGrid = new Grid
            {
                Margin = new System.Windows.Thickness(20)
            };
            // Main rows: 0 header, 1 content, 2 Apply/Cancel, 3 an 8-unit gap, 4 preset buttons.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid headerGrid = new Grid
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 15)
            };

            TextBlock titleText = new TextBlock
            {
                Text = "TempFX",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = PixyStyles.TextPrimaryBrush
            };

            headerGrid.Children.Add(titleText);

            Grid.SetRow(headerGrid, 0);
            mainGrid.Children.Add(headerGrid);

            Grid mainContentGrid = new Grid();
            // Column 0 takes all remaining width; columns 1 and 2 start at width 0 and are sized
            // by ExpandButton_Click to reveal the preset panel.
            mainContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _previewColumn = new ColumnDefinition { Width = new GridLength(0) };
            _presetPanelColumn = new ColumnDefinition { Width = new GridLength(0) };
            mainContentGrid.ColumnDefinitions.Add(_previewColumn);
            mainContentGrid.ColumnDefinitions.Add(_presetPanelColumn);

            Grid.SetRow(mainContentGrid, 1);
            mainGrid.Children.Add(mainContentGrid);

            StackPanel leftColumn = new StackPanel();
            Grid.SetColumn(leftColumn, 0);
            mainContentGrid.Children.Add(leftColumn);

            Border themeCard = PixyStyles.CreateCard(cornerRadius: 8);
            themeCard.Margin = new System.Windows.Thickness(0, 0, 0, 12);

            // Rows: 0 header, 2 category, 4 preset, 5 description text. Rows 1 and 3 are 10-unit
            // spacers.
            Grid themeStackPanel = new Grid();
            themeStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            themeStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            themeStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            themeStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) }); 
            themeStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   
            themeStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // No row is set, so the header sits in row 0.
            themeStackPanel.Children.Add(PixyStyles.CreateCardHeader("COLOR THEME", 13));

            Grid categoryGrid = new Grid();
            categoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            categoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(categoryGrid, 2);

            TextBlock categoryLabel = new TextBlock { Text = "Category:", VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = PixyStyles.TextPrimaryBrush };
            Grid.SetColumn(categoryLabel, 0);
            categoryGrid.Children.Add(categoryLabel);

            // Its selection handler repopulates the preset combo below it.
            _themeCategoryCombo = new ComboBox { Height = 32 };
            PixyStyles.StyleComboBoxModern(_themeCategoryCombo, 32);
            _themeCategoryCombo.SelectionChanged += ThemeCategoryCombo_SelectionChanged;
            Grid.SetColumn(_themeCategoryCombo, 1);
            categoryGrid.Children.Add(_themeCategoryCombo);

            themeStackPanel.Children.Add(categoryGrid);

            Grid themeGrid = new Grid();
            themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(themeGrid, 4);

            TextBlock themeLabel = new TextBlock { Text = "Preset:", VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = PixyStyles.TextPrimaryBrush };
            Grid.SetColumn(themeLabel, 0);
            themeGrid.Children.Add(themeLabel);

            _themeDescriptionCombo = new ComboBox { Height = 32 };
            PixyStyles.StyleComboBoxModern(_themeDescriptionCombo, 32);
            _themeDescriptionCombo.SelectionChanged += ThemeDescriptionCombo_SelectionChanged;
            Grid.SetColumn(_themeDescriptionCombo, 1);
            themeGrid.Children.Add(_themeDescriptionCombo);

            themeStackPanel.Children.Add(themeGrid);

            // The left margin of 80 lines the text up with the combos, which follow an 80-unit
            // label column.
            _descriptionText = new TextBlock
            {
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Foreground = PixyStyles.TextSecondaryBrush,
                Margin = new System.Windows.Thickness(80, 8, 0, 0)
            };
            Grid.SetRow(_descriptionText, 5);
            themeStackPanel.Children.Add(_descriptionText);

            themeCard.Child = themeStackPanel;
            leftColumn.Children.Add(themeCard);

            Border colorsCard = PixyStyles.CreateCard(cornerRadius: 8);
            colorsCard.Margin = new System.Windows.Thickness(0, 0, 0, 12);

            Grid colorsStackPanel = new Grid();
            colorsStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            colorsStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
            colorsStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            colorsStackPanel.Children.Add(PixyStyles.CreateCardHeader("THEME COLORS", 13));

            // Four equal star columns, one per color slot, in walls, roofs, floors, accents order.
            Grid colorPreviewsGrid = new Grid();
            colorPreviewsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colorPreviewsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colorPreviewsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colorPreviewsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(colorPreviewsGrid, 2);

            // Each slot returns its grid and hands back its swatch, RGB label and hex box through
            // out parameters, so handlers can be attached here. Clicks open the picker and hex
            // edits update the color.
            Grid wallsGrid = CreateColorPreview("Walls", out _wallsColorPreview, out _wallsColorText, out _wallsHexInput);
            _wallsColorPreview.MouseLeftButtonDown += WallsColorPreview_MouseLeftButtonDown;
            _wallsHexInput.TextChanged += WallsHexInput_TextChanged;
            Grid.SetColumn(wallsGrid, 0);
            colorPreviewsGrid.Children.Add(wallsGrid);

            Grid roofsGrid = CreateColorPreview("Roofs", out _roofsColorPreview, out _roofsColorText, out _roofsHexInput);
            _roofsColorPreview.MouseLeftButtonDown += RoofsColorPreview_MouseLeftButtonDown;
            _roofsHexInput.TextChanged += RoofsHexInput_TextChanged;
            Grid.SetColumn(roofsGrid, 1);
            colorPreviewsGrid.Children.Add(roofsGrid);

            Grid floorsGrid = CreateColorPreview("Floors", out _floorsColorPreview, out _floorsColorText, out _floorsHexInput);
            _floorsColorPreview.MouseLeftButtonDown += FloorsColorPreview_MouseLeftButtonDown;
            _floorsHexInput.TextChanged += FloorsHexInput_TextChanged;
            Grid.SetColumn(floorsGrid, 2);
            colorPreviewsGrid.Children.Add(floorsGrid);

            Grid accentGrid = CreateColorPreview("Accents", out _accentColorPreview, out _accentColorText, out _accentHexInput);
            _accentColorPreview.MouseLeftButtonDown += AccentColorPreview_MouseLeftButtonDown;
            _accentHexInput.TextChanged += AccentHexInput_TextChanged;
            Grid.SetColumn(accentGrid, 3);
            colorPreviewsGrid.Children.Add(accentGrid);

            colorsStackPanel.Children.Add(colorPreviewsGrid);
            colorsCard.Child = colorsStackPanel;
            leftColumn.Children.Add(colorsCard);

            Border optionsCard = PixyStyles.CreateCard(cornerRadius: 8);

            Grid optionsStackPanel = new Grid();
            optionsStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            optionsStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            optionsStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            optionsStackPanel.Children.Add(PixyStyles.CreateCardHeader("OPTIONS", 13));

            Grid toggleGrid = new Grid();
            toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock toggleLabel = new TextBlock
            {
                Text = "Applying filter only to visible elements",
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = PixyStyles.TextPrimaryBrush
            };
            Grid.SetColumn(toggleLabel, 0);
            toggleGrid.Children.Add(toggleLabel);

            // Starts checked, which matches the true fallback in ApplyFilter.
            _applyFilterToggle = new CheckBox { IsChecked = true };
            PixyStyles.StyleToggleSwitch(_applyFilterToggle);
            Grid.SetColumn(_applyFilterToggle, 1);
            toggleGrid.Children.Add(_applyFilterToggle);
            Grid.SetRow(toggleGrid, 2);
            optionsStackPanel.Children.Add(toggleGrid);

            optionsCard.Child = optionsStackPanel;
            leftColumn.Children.Add(optionsCard);

            // The panel card sits in content column 2 and stays collapsed until ExpandButton_Click
            // shows it.
            _previewContainer = PixyStyles.CreateCard(cornerRadius: 8);
            _previewContainer.Visibility = Visibility.Collapsed;
            Grid.SetColumn(_previewContainer, 2);
            mainContentGrid.Children.Add(_previewContainer);

            Grid presetsStackPanel = new Grid();
            presetsStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            presetsStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            // The list row takes the remaining height, and the list box keeps a 200-unit minimum.
            presetsStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            presetsStackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            presetsStackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            presetsStackPanel.Children.Add(PixyStyles.CreateCardHeader("SAVED PRESETS", 13));

            _presetsListBox = new ListBox
            {
                BorderBrush = PixyStyles.CardBorderBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Background = System.Windows.Media.Brushes.White,
                FontSize = 12,
                MinHeight = 200
            };
            _presetsListBox.SelectionChanged += PresetsListBox_SelectionChanged;
            Grid.SetRow(_presetsListBox, 2);
            presetsStackPanel.Children.Add(_presetsListBox);

            Grid presetButtonsGrid = new Grid();
            presetButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            presetButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(presetButtonsGrid, 4);

            Button renameButton = PixyStyles.CreateStyledButton("Rename Selected", isPrimary: false, height: 30, fontSize: 11);
            renameButton.Click += RenamePreset_Click;
            Grid.SetColumn(renameButton, 0);
            presetButtonsGrid.Children.Add(renameButton);

            Button deleteButton = PixyStyles.CreateStyledButton("🗑 Delete Selected", isPrimary: true, height: 30, fontSize: 11);
            deleteButton.Click += DeletePreset_Click;
            Grid.SetColumn(deleteButton, 2);
            presetButtonsGrid.Children.Add(deleteButton);

            presetsStackPanel.Children.Add(presetButtonsGrid);
            _previewContainer.Child = presetsStackPanel;

            // Apply/Cancel row, placed in main row 2 below the content grid.
            Grid saveRow = new Grid { Margin = new System.Windows.Thickness(0, 15, 0, 0) };
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            saveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(saveRow, 2);

            Button applyButton = PixyStyles.CreateStyledButton("Create TempFX View", isPrimary: false, height: 38, fontSize: 12);
            applyButton.FontWeight = FontWeights.Bold;
            applyButton.Click += Apply_Click;
            Grid.SetColumn(applyButton, 0);
            saveRow.Children.Add(applyButton);

            Button cancelButton = PixyStyles.CreateStyledButton("Cancel", isPrimary: true, height: 38, fontSize: 12);
            cancelButton.Click += Cancel_Click;
            Grid.SetColumn(cancelButton, 2);
            saveRow.Children.Add(cancelButton);
            mainGrid.Children.Add(saveRow);

            // Three buttons in columns 0, 2 and 4 with 10-unit gaps, placed in main row 4.
            Grid presetRow = new Grid();
            presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(presetRow, 4);

            Button advancedCategoryButton = PixyStyles.CreateStyledButton("Advanced: Custom Categories", isPrimary: false, height: 38, fontSize: 12);
            advancedCategoryButton.Click += AdvancedCategory_Click;
            Grid.SetColumn(advancedCategoryButton, 0);
            presetRow.Children.Add(advancedCategoryButton);

            Button savePresetButton = PixyStyles.CreateStyledButton(" Add to Presets", isPrimary: false, height: 38, fontSize: 12);
            savePresetButton.Click += SavePreset_Click;
            Grid.SetColumn(savePresetButton, 2);
            presetRow.Children.Add(savePresetButton);

            _expandButton = PixyStyles.CreateStyledButton("Manage Presets", isPrimary: false, height: 38, fontSize: 12);
            _expandButton.Click += ExpandButton_Click;
            Grid.SetColumn(_expandButton, 4);
            presetRow.Children.Add(_expandButton);

            mainGrid.Children.Add(presetRow);

            Content = mainGrid;
        }

        /// <summary>
        /// Toggles the panel by changing four things together: window width (500 or 800), the two
        /// extra column widths (0 and 0, or 12 and 280), the panel's visibility and the button
        /// caption.
        /// </summary>
        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            _isExpanded = !_isExpanded;

            if (_isExpanded)
            {
                Width = EXPANDED_WIDTH;
                _previewColumn.Width = new GridLength(12);
                _presetPanelColumn.Width = new GridLength(280);
                _previewContainer.Visibility = Visibility.Visible;
                _expandButton.Content = "Close Panel";
            }
            else
            {
                Width = COLLAPSED_WIDTH;
                _previewColumn.Width = new GridLength(0);
                _presetPanelColumn.Width = new GridLength(0);
                _previewContainer.Visibility = Visibility.Collapsed;
                _expandButton.Content = "Manage Presets";
            }
        }

        /// <summary>
        /// Builds one color slot as a seven-row grid, with swatch, label, RGB text and hex box in
        /// rows 0, 2, 4 and 6 and spacer rows between. The out parameters let the caller keep
        /// references to the parts.
        /// </summary>
        private Grid CreateColorPreview(string label, out Border colorPreview, out TextBlock colorText, out TextBox hexInput)
        {
            Grid grid = new Grid { Margin = new System.Windows.Thickness(5) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Light gray and labelled by tooltip until a color is applied.
            colorPreview = new Border
            {
                Width = 80,
                Height = 60,
                BorderBrush = PixyStyles.CardBorderBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(6),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Click to select {label} color",
                Background = System.Windows.Media.Brushes.LightGray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            Grid.SetRow(colorPreview, 0);
            grid.Children.Add(colorPreview);

            TextBlock labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = PixyStyles.TextPrimaryBrush
            };
            Grid.SetRow(labelText, 2);
            grid.Children.Add(labelText);

            // Placeholder RGB text until UpdateColorPanelsFromState or a picker writes the real
            // value.
            colorText = new TextBlock
            {
                Text = "128, 128, 128",
                FontSize = 9,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = PixyStyles.TextSecondaryBrush
            };
            Grid.SetRow(colorText, 4);
            grid.Children.Add(colorText);

            // MaxLength 7 fits "#" plus six hex digits, the form TryParseHexColor accepts.
            hexInput = new TextBox
            {
                Width = 80,
                Height = 24,
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                TextAlignment = System.Windows.TextAlignment.Center,
                MaxLength = 7,
                ToolTip = "Enter hex color (e.g., #FF0000)",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            PixyStyles.StyleTextBoxRounded(hexInput, 32);
            Grid.SetRow(hexInput, 6);
            grid.Children.Add(hexInput);

            return grid;
        }

        /// <summary>
        /// The user preset a "name - description" row stands for: the key whose entry matches the
        /// row, so a name that itself contains " - " is still found; else the text before the first
        /// " - ".
        /// </summary>
        private string PresetNameOf(string entry) =>
            _userPresets.Keys.FirstOrDefault(k => k + " - " + _userPresets[k].Description == entry)
                ?? entry.Split(new[] { " - " }, StringSplitOptions.None)[0];

        /// <summary>
        /// Rebuilds the list from _userPresets in dictionary enumeration order, one "name -
        /// description" row each. With no presets it adds a single placeholder row, which the
        /// selection, rename and delete handlers recognize by its text.
        /// </summary>
        private void UpdatePresetsList()
        {
            _presetsListBox.Items.Clear();

            foreach (var preset in _userPresets)
            {
                _presetsListBox.Items.Add(preset.Key + " - " + preset.Value.Description);
            }

            if (_userPresets.Count == 0)
            {
                _presetsListBox.Items.Add("(No custom presets)");
            }
        }

        /// <summary>
        /// Loads a user preset picked in the side list. The row is resolved to a key through
        /// PresetNameOf, the four color arrays are copied, and the color panels are refreshed.
        /// </summary>
        private void PresetsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _presetsListBox.SelectedItem == null) return;

            string selectedPreset = _presetsListBox.SelectedItem.ToString();
            if (selectedPreset.StartsWith("(No custom presets)")) return;

            var presetName = PresetNameOf(selectedPreset);
            if (_userPresets.ContainsKey(presetName))
            {
                var preset = _userPresets[presetName];
                SelectedThemeName = presetName;
                _descriptionText.Text = preset.Description;

                // Cloning gives the window its own arrays, separate from those held in
                // _userPresets and saved to storage.
                WallsColor = (byte[])preset.Walls.Clone();
                RoofsColor = (byte[])preset.Roofs.Clone();
                FloorsColor = (byte[])preset.Floors.Clone();
                AccentColor = (byte[])preset.Accent.Clone();

                // A preset with null or empty assignments leaves the current assignments in place.
                if (preset.CategoryAssignments != null && preset.CategoryAssignments.Count > 0)
                {
                    _categoryAssignments = new Dictionary<string, List<string>>();
                    foreach (var kvp in preset.CategoryAssignments)
                    {
                        _categoryAssignments[kvp.Key] = new List<string>(kvp.Value);
                    }
                }
                UpdateColorPanelsFromState();
            }
        }

        /// <summary>
        /// Opens the picker on the current walls color. When a color is chosen, it updates the
        /// field, the swatch and the RGB label; a cancelled picker changes nothing.
        /// </summary>
        private void PickWallsColor()
        {
            byte[] color = OpenColorPicker(WallsColor);
            if (color != null)
            {
                WallsColor = color;
                _wallsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(color[0], color[1], color[2]));
                _wallsColorText.Text = $"{color[0]}, {color[1]}, {color[2]}";
            }
        }

        /// <summary>
        /// Same flow as PickWallsColor, for the roofs slot.
        /// </summary>
        private void PickRoofsColor()
        {
            byte[] color = OpenColorPicker(RoofsColor);
            if (color != null)
            {
                RoofsColor = color;
                _roofsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(color[0], color[1], color[2]));
                _roofsColorText.Text = $"{color[0]}, {color[1]}, {color[2]}";
            }
        }

        /// <summary>
        /// Same flow as PickWallsColor, for the floors slot.
        /// </summary>
        private void PickFloorsColor()
        {
            byte[] color = OpenColorPicker(FloorsColor);
            if (color != null)
            {
                FloorsColor = color;
                _floorsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(color[0], color[1], color[2]));
                _floorsColorText.Text = $"{color[0]}, {color[1]}, {color[2]}";
            }
        }

        /// <summary>
        /// Same flow as PickWallsColor, for the accents slot.
        /// </summary>
        private void PickAccentColor()
        {
            byte[] color = OpenColorPicker(AccentColor);
            if (color != null)
            {
                AccentColor = color;
                _accentColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(color[0], color[1], color[2]));
                _accentColorText.Text = $"{color[0]}, {color[1]}, {color[2]}";
            }
        }

        /// <summary>
        /// Shows a Windows Forms ColorDialog with the full custom-color area open, preset to the
        /// current color or mid gray 128, 128, 128 when none is set. It returns a new R, G, B array
        /// on OK and null otherwise, which callers treat as no change.
        /// </summary>
        private byte[] OpenColorPicker(byte[] currentColor)
        {
            if (currentColor == null)
            {
                currentColor = new byte[] { 128, 128, 128 };
            }

            // The using block disposes the dialog whichever button closes it.
            using (var colorDialog = new System.Windows.Forms.ColorDialog())
            {
                colorDialog.FullOpen = true;
                colorDialog.Color = System.Drawing.Color.FromArgb(currentColor[0], currentColor[1], currentColor[2]);

                if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return new byte[] { colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B };
                }
            }

            return null;
        }

        /// <summary>
        /// Fills the category combo with "key - description" rows in ThemePresets.ThemeCategories
        /// order. It then selects the first row, which fires ThemeCategoryCombo_SelectionChanged
        /// and starts the preset cascade.
        /// </summary>
        private void PopulateThemeCategories()
        {
            _themeCategoryCombo.Items.Clear();

            foreach (var category in ThemePresets.ThemeCategories)
            {
                string displayText = category.Key + " - " + category.Value.Description;
                _themeCategoryCombo.Items.Add(displayText);
            }

            _themeCategoryCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Recovers the category key as the trimmed text before the first " - ". For example, "Warm
        /// - Soft tones" gives "Warm", which UpdatePresetsForCategory compares against the None
        /// key, "Custom" and the built-in preset categories.
        /// </summary>
        private void ThemeCategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _themeCategoryCombo.SelectedItem == null) return;

            string selectedCategory = _themeCategoryCombo.SelectedItem.ToString().Split(new[] { " - " }, StringSplitOptions.None)[0].Trim();
            _selectedCategoryForPresets = selectedCategory;
            UpdatePresetsForCategory(selectedCategory);
        }

        /// <summary>
        /// Chooses one of three sources. The None key shows a placeholder, "Custom" lists user
        /// presets (or a placeholder when there are none), and any other key lists the built-in
        /// presets whose Category equals it. Selecting index 0 afterwards fires
        /// ThemeDescriptionCombo_SelectionChanged, so switching category loads the first listed
        /// preset at once.
        /// </summary>
        private void UpdatePresetsForCategory(string category)
        {
            _themeDescriptionCombo.Items.Clear();

            if (category == NoneCategoryName)
            {
                _themeDescriptionCombo.Items.Add("(No presets available)");
            }
            else if (category == "Custom")
            {
                if (_userPresets.Count == 0)
                {
                    _themeDescriptionCombo.Items.Add("(No custom presets)");
                }
                else
                {
                    foreach (var preset in _userPresets)
                    {
                        _themeDescriptionCombo.Items.Add(preset.Key + " - " + preset.Value.Description);
                    }
                }
            }
            else
            {
                foreach (var preset in ThemePresets.Presets.Where(p => p.Value.Category == category))
                {
                    _themeDescriptionCombo.Items.Add(preset.Key + " - " + preset.Value.Description);
                }
            }

            // Only the built-in branch can leave the combo empty; then nothing is selected and the
            // current colors stay.
            if (_themeDescriptionCombo.Items.Count > 0)
            {
                _themeDescriptionCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Passes the current assignments to the dialog and takes its result only when it closes
        /// with true; otherwise the assignments stay as they were.
        /// </summary>
        private void AdvancedCategory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AdvancedCategoryWindow(CategoryAssignments);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                CategoryAssignments = dialog.GetAssignments();
            }
        }

        /// <summary>
        /// Loads the preset named by the selected row, using the text before the first " - " as the
        /// key. User presets are checked before built-in ones, so a user preset shadows a built-in
        /// preset of the same name. A name found in neither leaves everything unchanged.
        /// </summary>
        private void ThemeDescriptionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _themeDescriptionCombo.SelectedItem == null) return;

            string selectedPreset = _themeDescriptionCombo.SelectedItem.ToString();

            // Placeholder row from the Custom branch; nothing is loaded.
            if (selectedPreset.StartsWith("(No custom presets)"))
            {
                return;
            }

            string presetName = selectedPreset.Split(new[] { " - " }, StringSplitOptions.None)[0];

            ColorPreset preset = null;

            if (_userPresets.ContainsKey(presetName))
            {
                preset = _userPresets[presetName];
                _selectedCategoryForPresets = "Custom";
            }
            else if (ThemePresets.Presets.ContainsKey(presetName))
            {
                preset = ThemePresets.Presets[presetName];
                _selectedCategoryForPresets = preset.Category;
            }

            if (preset != null)
            {
                SelectedThemeName = presetName;
                _descriptionText.Text = preset.Description;

                // The clones keep the window's arrays distinct from the preset table's, so writing
                // into the arrays read from the properties leaves the presets intact.
                WallsColor = (byte[])preset.Walls.Clone();
                RoofsColor = (byte[])preset.Roofs.Clone();
                FloorsColor = (byte[])preset.Floors.Clone();
                AccentColor = (byte[])preset.Accent.Clone();

                if (preset.CategoryAssignments != null && preset.CategoryAssignments.Count > 0)
                {
                    _categoryAssignments = new Dictionary<string, List<string>>();
                    foreach (var kvp in preset.CategoryAssignments)
                    {
                        _categoryAssignments[kvp.Key] = new List<string>(kvp.Value);
                    }
                }

                UpdateColorPanelsFromState();
            }
        }

        /// <summary>
        /// Pushes the four color fields into swatches, RGB labels and hex boxes. Only WallsColor is
        /// checked for null, so callers set all four colors before calling.
        /// </summary>
        private void UpdateColorPanelsFromState()
        {
            if (WallsColor == null) return;

            _wallsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(WallsColor[0], WallsColor[1], WallsColor[2]));
            _roofsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(RoofsColor[0], RoofsColor[1], RoofsColor[2]));
            _floorsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(FloorsColor[0], FloorsColor[1], FloorsColor[2]));
            _accentColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(AccentColor[0], AccentColor[1], AccentColor[2]));

            _wallsColorText.Text = $"{WallsColor[0]}, {WallsColor[1]}, {WallsColor[2]}";
            _roofsColorText.Text = $"{RoofsColor[0]}, {RoofsColor[1]}, {RoofsColor[2]}";
            _floorsColorText.Text = $"{FloorsColor[0]}, {FloorsColor[1]}, {FloorsColor[2]}";
            _accentColorText.Text = $"{AccentColor[0]}, {AccentColor[1]}, {AccentColor[2]}";

            // Raising the flag before writing the boxes makes each hex TextChanged handler return
            // at once, so the formatted text is not parsed back into the fields.
            if (!_isUpdatingFromHex)
            {
                _isUpdatingFromHex = true;
                _wallsHexInput.Text = FormatColorAsHex(WallsColor);
                _roofsHexInput.Text = FormatColorAsHex(RoofsColor);
                _floorsHexInput.Text = FormatColorAsHex(FloorsColor);
                _accentHexInput.Text = FormatColorAsHex(AccentColor);
                _isUpdatingFromHex = false;
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits per channel. For example, {128, 64, 255} gives
        /// "#8040FF"; null or an array shorter than three bytes gives "#000000".
        /// </summary>
        private string FormatColorAsHex(byte[] color)
        {
            if (color == null || color.Length < 3)
                return "#000000";

            return $"#{color[0]:X2}{color[1]:X2}{color[2]:X2}";
        }

        /// <summary>
        /// Accepts exactly six hex digits of either case after leading '#' characters are stripped.
        /// For example, "#FF8000" gives r 255, g 128 and b 0. Null, blank or wrong-length text
        /// returns false.
        /// </summary>
        private bool TryParseHexColor(string hex, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;

            if (string.IsNullOrWhiteSpace(hex))
                return false;

            hex = hex.TrimStart('#');

            if (hex.Length != 6)
                return false;

            // Convert.ToByte with base 16 throws on a pair that is not hex, such as "ZZ"; the
            // catch turns that into false.
            try
            {
                r = Convert.ToByte(hex.Substring(0, 2), 16);
                g = Convert.ToByte(hex.Substring(2, 2), 16);
                b = Convert.ToByte(hex.Substring(4, 2), 16);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on every keystroke and ignores partial or invalid text until it parses; then the
        /// walls color is replaced and the swatch and label follow. It ignores edits while the
        /// walls color is still null, so typing cannot supply a first color.
        /// </summary>
        private void WallsHexInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingFromHex || WallsColor == null)
                return;

            if (TryParseHexColor(_wallsHexInput.Text, out byte r, out byte g, out byte b))
            {
                WallsColor = new byte[] { r, g, b };

                // The flag is raised while the swatch and label change. The hex box is not
                // rewritten, so its text stays exactly as typed, including letter case.
                _isUpdatingFromHex = true;
                _wallsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
                _wallsColorText.Text = $"{r}, {g}, {b}";
                _isUpdatingFromHex = false;
            }
        }

        /// <summary>
        /// Same rules as WallsHexInput_TextChanged, for the roofs slot.
        /// </summary>
        private void RoofsHexInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingFromHex || RoofsColor == null)
                return;

            if (TryParseHexColor(_roofsHexInput.Text, out byte r, out byte g, out byte b))
            {
                RoofsColor = new byte[] { r, g, b };

                _isUpdatingFromHex = true;
                _roofsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
                _roofsColorText.Text = $"{r}, {g}, {b}";
                _isUpdatingFromHex = false;
            }
        }

        /// <summary>
        /// Same rules as WallsHexInput_TextChanged, for the floors slot.
        /// </summary>
        private void FloorsHexInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingFromHex || FloorsColor == null)
                return;

            if (TryParseHexColor(_floorsHexInput.Text, out byte r, out byte g, out byte b))
            {
                FloorsColor = new byte[] { r, g, b };

                _isUpdatingFromHex = true;
                _floorsColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
                _floorsColorText.Text = $"{r}, {g}, {b}";
                _isUpdatingFromHex = false;
            }
        }

        /// <summary>
        /// Same rules as WallsHexInput_TextChanged, for the accents slot.
        /// </summary>
        private void AccentHexInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingFromHex || AccentColor == null)
                return;

            if (TryParseHexColor(_accentHexInput.Text, out byte r, out byte g, out byte b))
            {
                AccentColor = new byte[] { r, g, b };

                _isUpdatingFromHex = true;
                _accentColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
                _accentColorText.Text = $"{r}, {g}, {b}";
                _isUpdatingFromHex = false;
            }
        }

        /// <summary>
        /// Stores the current colors and a copy of the category assignments as a user preset under
        /// the name from SavePresetDialog, with category "Custom" and a fixed description. It then
        /// persists all user presets and rebuilds the side list. Only WallsColor is checked before
        /// the four colors are cloned.
        /// </summary>
        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            if (WallsColor == null)
            {
                ModernMessageBox.Show("Please select colors first!", "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SavePresetDialog dialog = new SavePresetDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                string presetName = dialog.PresetName;
                if (string.IsNullOrWhiteSpace(presetName))
                {
                    ModernMessageBox.Show("Please enter a valid preset name.", "Warning",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var newPreset = new ColorPreset
                {
                    Category = "Custom",
                    Description = "User-defined custom colors",
                    Walls = (byte[])WallsColor.Clone(),
                    Roofs = (byte[])RoofsColor.Clone(),
                    Floors = (byte[])FloorsColor.Clone(),
                    Accent = (byte[])AccentColor.Clone(),
                    CategoryAssignments = new Dictionary<string, List<string>>()
                };

                foreach (var group in CategoryAssignments)
                {
                    newPreset.CategoryAssignments[group.Key] = new List<string>(group.Value);
                }

                // Indexer assignment, so an existing user preset with the same name is replaced
                // without a prompt.
                _userPresets[presetName] = newPreset;
                ThemePresets.SaveUserPresets(_userPresets);
                UpdatePresetsList();
            }
        }

        /// <summary>
        /// Moves the preset object to the new key and persists. A blank or unchanged name does
        /// nothing; a new name that already exists gets the renamed preset in place of its own.
        /// </summary>
        private void RenamePreset_Click(object sender, RoutedEventArgs e)
        {
            if (_presetsListBox.SelectedItem == null ||
                _presetsListBox.SelectedItem.ToString().StartsWith("(No custom presets)"))
            {
                ModernMessageBox.Show("Please select a custom preset to rename.", "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string selectedEntry = _presetsListBox.SelectedItem.ToString();
            // PresetNameOf resolves the row to its key even when the name itself contains " - ".
            string presetName = PresetNameOf(selectedEntry);

            RenamePresetDialog dialog = new RenamePresetDialog(presetName);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                string newName = dialog.NewName;
                if (!string.IsNullOrWhiteSpace(newName) && newName != presetName)
                {
                    var preset = _userPresets[presetName];
                    _userPresets.Remove(presetName);
                    _userPresets[newName] = preset;
                    ThemePresets.SaveUserPresets(_userPresets);
                    UpdatePresetsList();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before removing the key and persisting. With no selection or the
        /// placeholder row selected, it shows a warning instead.
        /// </summary>
        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            if (_presetsListBox.SelectedItem == null ||
                _presetsListBox.SelectedItem.ToString().StartsWith("(No custom presets)"))
            {
                ModernMessageBox.Show("Please select a custom preset to delete.", "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string selectedEntry = _presetsListBox.SelectedItem.ToString();
            string presetName = PresetNameOf(selectedEntry);

            var result = ModernMessageBox.Show($"Delete preset '{presetName}'?", "Confirm Delete",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _userPresets.Remove(presetName);
                ThemePresets.SaveUserPresets(_userPresets);
                UpdatePresetsList();
            }
        }

        /// <summary>
        /// Closes with a true result only when all four colors are set; the caller then reads the
        /// properties. Setting DialogResult requires the window to have been shown with ShowDialog.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (WallsColor == null || RoofsColor == null || FloorsColor == null || AccentColor == null)
            {
                ModernMessageBox.Show("Please select a color theme first.", "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Centers the window in the work area when no position was set. Left is NaN for a manually
        /// placed window never positioned, and 0 is treated the same way, so a restored placement
        /// at the far left is also recentered. Example: a work area 1920 wide starting at 0 with
        /// Width 500 gives Left (1920 - 500) / 2 = 710.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (double.IsNaN(Left) || Left == 0)
            {
                Left = (System.Windows.SystemParameters.WorkArea.Width - Width) / 2 + System.Windows.SystemParameters.WorkArea.Left;
                Top = (System.Windows.SystemParameters.WorkArea.Height - Height) / 2 + System.Windows.SystemParameters.WorkArea.Top;
            }
        }

        /// <summary>
        /// Fires for Apply, Cancel and the title-bar close alike, so every closed window updates
        /// LastPlacement.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save window state for next session (like Revit panels)
            LastPlacement = CapturePlacement();
        }

        /// <summary>
        /// Each swatch click goes straight to its slot's picker method.
        /// </summary>
        private void WallsColorPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PickWallsColor();
        }

        private void RoofsColorPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PickRoofsColor();
        }

        private void FloorsColorPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PickFloorsColor();
        }

        private void AccentColorPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PickAccentColor();
        }

        /// <summary>
        /// Closes with a false result; the properties keep whatever values were last chosen.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
