/*
 * Builds a WPF window for editing a pattern cage in place. The constructor lays out the board, the
 * options row, the corner choice and OK/Cancel, then syncs the controls from the cage. On Loaded,
 * CaptureSource renders the pattern once into flat shapes, and Redraw warps those shapes through
 * the cage and adds the handle overlay. A handle press stores its (col, row) in _drag and captures
 * the mouse. OnMove then feeds normalised positions to MoveHandle until EndDrag fires Changed.
 * Option handlers edit the cage and fire Changed, and _suppress keeps code-driven control updates
 * from writing back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Tortabex
{
    // Modal editor for a pattern's deformation cage: drag a handle and the
    // pattern bends with the cage. The caller reads the result from Cage.
    internal sealed class CageEditorWindow : Window
    {
        private const double Size = 360;      // editing board, device-independent px
        private const double Margin_ = 18;    // room so handles at the edge stay grabbable

        /// <summary>
        /// Backing store for Cage; every handler edits the cage through this field, and the public
        /// setter is private, so only the constructor replaces it.
        /// </summary>
        private PatternLab.PatternCage jug;

        // Fired on every committed change (handle dragged, grid resized,
        // smoothing toggled, corners changed, reset) so the host can redraw
        // the pattern while editing.
        public Action<PatternLab.PatternCage> Changed;

        public PatternLab.PatternCage Cage
        {
            get { return jug; }
            private set { jug = value; }
        }

        // The source pattern, captured once as flat vector shapes; warping
        // them through the cage while dragging avoids calling the drawing
        // callback again.
        private readonly Action<Canvas> _drawPattern;
        private readonly Canvas _board;
        private List<PatternUI.SwatchShape> _source;
        /// <summary>
        /// Column and row of the handle being dragged, or null when no drag is active; set by a
        /// handle's mouse-down in Redraw and cleared only in EndDrag.
        /// </summary>
        private (int col, int row)? _drag;
        private ComboBox _grid;
        private CheckBox _smooth;
        private CheckBox _mirror;
        private ComboBox _freed;
        /// <summary>
        /// True while the code itself sets control values, so the selection and check handlers
        /// ignore those changes instead of editing the cage and raising Changed.
        /// </summary>
        private bool _suppress;

        // When true, OK/Cancel report through PageResult and close the window
        // instead of setting DialogResult.
        internal bool Paged;
        /// <summary>
        /// Stays null until Finish runs in page mode; then true for OK and false for Cancel.
        /// </summary>
        internal bool? PageResult;

        // Switches the window into page mode.
        internal void UseAsPage()
        {
            Paged = true;
        }

        /// <summary>
        /// In page mode the result goes to PageResult and the window closes itself; otherwise
        /// setting DialogResult closes a window opened with ShowDialog.
        /// </summary>
        private void Finish(bool ok)
        {
            if (Paged)
            {
                PageResult = ok;
                Close();
                return;
            }
            DialogResult = ok;
        }

        public CageEditorWindow(
            PatternLab.PatternCage cage,
            Action<Canvas> drawPattern,
            bool freedChoice = true)   // false hides the pattern-corner choice
        {
            // The board is 360 + 2 × 18 = 396 px per side, and the pattern square sits 18 px in
            // from each edge.
            _board = new Canvas
            {
                Width = Size + Margin_ * 2,
                Height = Size + Margin_ * 2,
                Background = Brushes.Transparent,
                ClipToBounds = false  // handles at the very edge stay grabbable
            };
            Cage = cage;
            _drawPattern = drawPattern;

            Title = PixyLocalizer.T("Cage Editor");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = PixyStyles.BackgroundBrush;

            var stack = new StackPanel { Margin = new Thickness(16) };

            _board.ToolTip = PixyLocalizer.T("Drag a glowing dot to bend the pattern around the guide. Small yellow dots show the grid.");
            var card = PixyStyles.CreateCard(8);
            card.Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(221, 225, 231)),
                BorderThickness = new Thickness(1),
                Child = _board
            };
            stack.Children.Add(card);

            // --- Options ---
            var opts = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Thirteen columns: controls go in even columns 0–12, odd columns are fixed gaps, and
            // the star column 11 pushes Reset to the right edge.
            foreach (var w in new[] { GridLength.Auto, new GridLength(8), new GridLength(110), new GridLength(16), GridLength.Auto, new GridLength(6), GridLength.Auto, new GridLength(16), GridLength.Auto, new GridLength(6), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                opts.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

            var gridLabel = Label("Grid lines:");
            Grid.SetColumn(gridLabel, 0); opts.Children.Add(gridLabel);
            _grid = new ComboBox();
            // Items cover 2×2 to 7×7, so an item's index is always its n minus 2; the initial
            // selection and the rollback on a declined resize rely on this.
            for (int n = 2; n <= 7; n++)
                _grid.Items.Add(new ComboBoxItem { Content = n + "×" + n, Tag = n });
            PixyStyles.StyleComboBoxModern(_grid, 28);
            Grid.SetColumn(_grid, 2); opts.Children.Add(_grid);

            var smoothLabel = Label("Smoothing:");
            Grid.SetColumn(smoothLabel, 4); opts.Children.Add(smoothLabel);
            _smooth = new CheckBox { ToolTip = PixyLocalizer.T("Rounds both directions of the whole pattern, whatever its lines are.") };
            PixyStyles.StyleToggleSwitch(_smooth);
            Grid.SetColumn(_smooth, 6); opts.Children.Add(_smooth);

            var mirrorLabel = Label("Mirrors:");
            Grid.SetColumn(mirrorLabel, 8); opts.Children.Add(mirrorLabel);
            _mirror = new CheckBox { ToolTip = PixyLocalizer.T("Three innermost lines: pure reflection about the map's centre line.") };
            PixyStyles.StyleToggleSwitch(_mirror);
            Grid.SetColumn(_mirror, 10); opts.Children.Add(_mirror);

            var reset = PixyStyles.CreateStyledButton("Reset", false, 28, 12);
            reset.Width = 80;
            // Reset needs a Redraw because the board shows the cage's current handles.
            reset.Click += (_, __) =>
            {
                Cage.Reset();
                Redraw();
                Changed?.Invoke(Cage);
            };
            Grid.SetColumn(reset, 12); opts.Children.Add(reset);
            stack.Children.Add(opts);

            // Pattern corners: the cage is either clamped on its four edges or
            // free at its four corners. Shown only when freedChoice is true.
            var freedRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            freedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            freedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            freedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            freedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            freedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The label takes column 0 by default, so no SetColumn call is needed.
            freedRow.Children.Add(Label("Pattern corners:"));
            _freed = new ComboBox
            {
                ToolTip = PixyLocalizer.T("Clamped: the cage's four edges are fixed (a 4x4 square is then a whole, straight pattern).")
                    + " " + PixyLocalizer.T("Free: its four corners are free too (a part of a bigger one).")
            };
            _freed.Items.Add(new ComboBoxItem { Content = PixyLocalizer.T("Clamped") });
            _freed.Items.Add(new ComboBoxItem { Content = PixyLocalizer.T("Free") });
            PixyStyles.StyleComboBoxModern(_freed, 28);
            Grid.SetColumn(_freed, 2);
            freedRow.Children.Add(_freed);
            // The row is built and wired whether or not it is shown, and _freed is still set from
            // CutOpen either way.
            if (freedChoice)
                stack.Children.Add(freedRow);

            // OK / Cancel
            var buttons = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            var ok = PixyStyles.CreateStyledButton("OK", false, 38, 13);
            ok.Background = new SolidColorBrush(Color.FromRgb(0, 120, 215));
            ok.Foreground = Brushes.White;
            ok.Click += (_, __) => Finish(true);
            Grid.SetColumn(ok, 1); buttons.Children.Add(ok);
            var cancel = PixyStyles.CreateStyledButton("Cancel", true, 38, 13);
            cancel.Background = new SolidColorBrush(Color.FromRgb(215, 60, 60));
            cancel.Foreground = Brushes.White;
            cancel.Click += (_, __) => Finish(false);
            Grid.SetColumn(cancel, 3); buttons.Children.Add(cancel);
            stack.Children.Add(buttons);

            Content = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = PixyStyles.BackgroundBrush,
                Child = stack
            };
            PixyWindowChrome.Apply(this, Title, false, true, false, true, true);

            // Syncs the controls from the cage before any handler is attached. For example, Cols =
            // 4 selects index 2, "4×4"; Math.Max keeps a Cols below 2 at index 0.
            _suppress = true;
            _grid.SelectedIndex = Math.Max(0, Cage.Cols - 2);
            _smooth.IsChecked = Cage.Smooth;
            _mirror.IsChecked = Cage.Mirror;
            _freed.SelectedIndex = Cage.CutOpen ? 1 : 0;
            _suppress = false;
            _freed.SelectionChanged += (_, __) =>
            {
                if (_suppress) return;
                // Index 1 is "Free", so CutOpen becomes true; "Clamped" at index 0 makes it false.
                Cage.CutOpen = _freed.SelectedIndex == 1;
                Redraw();
                Changed?.Invoke(Cage);
            };
            _grid.SelectionChanged += (_, __) =>
            {
                if (_suppress || !(_grid.SelectedItem is ComboBoxItem item)) return;
                // Tag holds the grid size as a boxed int; only the column count is compared,
                // because the grid is always resized square.
                int n = (int)item.Tag, old = Cage.Cols;
                if (n == old) return;
                // Changing the resolution drops any bend already given, so
                // confirm before discarding a shaped pattern.
                if (!Cage.IsIdentity && ModernMessageBox.Show(
                        PixyLocalizer.T("Changing the cage resolution collapses the current bend and restarts the pattern. Continue?"),
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    _suppress = true; _grid.SelectedIndex = old - 2; _suppress = false;
                    return;
                }
                Cage.Resize(n, n);
                Redraw();
                Changed?.Invoke(Cage);
            };
            // Unlike mirroring, smoothing changes the picture at once, so it redraws and notifies.
            _smooth.Checked += (_, __) => { if (!_suppress) { Cage.Smooth = true; Redraw(); Changed?.Invoke(Cage); } };
            _smooth.Unchecked += (_, __) => { if (!_suppress) { Cage.Smooth = false; Redraw(); Changed?.Invoke(Cage); } };
            // Mirror takes effect on the next edit; nothing is redrawn now.
            _mirror.Checked += (_, __) => Cage.Mirror = true;
            _mirror.Unchecked += (_, __) => Cage.Mirror = false;
            // A drag ends on button release or when capture is lost. EndDrag's null check means
            // the second call does nothing when its own ReleaseMouseCapture raises
            // LostMouseCapture, so Changed fires once per drag.
            _board.MouseMove += OnMove;
            _board.MouseLeftButtonUp += (_, __) => EndDrag();
            _board.LostMouseCapture += (_, __) => EndDrag();

            // Capture the source and draw once the window is loaded.
            Loaded += (_, __) =>
            {
                // Capture must come first: Redraw draws no pattern while _source is null.
                CaptureSource();
                Redraw();
            };
        }

        private static TextBlock Label(string t)
        {
            return new TextBlock
            {
                Text = PixyLocalizer.T(t),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // Draws the source once into an off-screen canvas and keeps its flat
        // vector content, so later changes re-warp these shapes instead of
        // calling _drawPattern again.
        private void CaptureSource()
        {
            // The scratch canvas matches the 360 px square that WarpShapes fills later.
            var scratch = new Canvas
            {
                Width = Size,
                Height = Size,
                Background = Brushes.White
            };
            // An exception from the drawing callback is swallowed, and whatever is on the scratch
            // canvas at that point is still captured.
            try { _drawPattern?.Invoke(scratch); }
            catch { }
            _source = PatternUI.CaptureCanvas(scratch);
        }

        /// <summary>
        /// Rebuilds the whole board on each call, including every mouse move during a drag. The
        /// order is page, warped pattern, freed areas, then fresh handles with new mouse-down
        /// hooks.
        /// </summary>
        private void Redraw()
        {
            _board.Children.Clear();
            // White page under everything so the pattern area reads as its own
            // square centred in the board.
            var page = new Rectangle { Width = Size, Height = Size, Fill = Brushes.White, IsHitTestVisible = false };
            Canvas.SetLeft(page, Margin_);
            Canvas.SetTop(page, Margin_);
            _board.Children.Add(page);
            var pattern = new Canvas
            {
                Width  = Size,
                Height = Size,
                ClipToBounds = true,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(pattern, Margin_);
            Canvas.SetTop(pattern, Margin_);
            if (_source != null)
                foreach (var el in PatternUI.WarpShapes(_source, Cage, Size, Size, 0, 0))
                    pattern.Children.Add(el);
            _board.Children.Add(pattern);
            // Freed areas go down before the overlay so the handles stay on
            // top and still grab the mouse.
            PatternUI.DrawFreedAreas(_board, Cage, Size, Size, Margin_, Margin_, true);
            foreach (var h in PatternUI.DrawCageOverlay(_board, Cage, Size, Size, Margin_, true))
                h.MouseLeftButtonDown += (s, e) =>
                {
                    // The handle's Tag carries its (col, row) tuple. The board, not the handle,
                    // takes capture because the next Redraw throws the handle away while the drag
                    // goes on.
                    _drag = ((int, int))((FrameworkElement)s).Tag;
                    _board.CaptureMouse();
                    e.Handled = true;
                };
        }

        private void OnMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Moves with no active drag, or after the left button came up outside a release event,
            // are ignored.
            if (_drag == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var p = e.GetPosition(_board);
            // Maps board pixels to the unit square with y flipped so 0 is at the bottom. For
            // example, (198, 108) gives x = 180/360 = 0.5 and y = 1 − 90/360 = 0.75. Points past
            // the square give values outside 0–1 and are passed on as they are.
            Cage.MoveHandle(_drag.Value.col, _drag.Value.row,
                (p.X - Margin_) / Size, 1.0 - (p.Y - Margin_) / Size);
            // Changed is not raised per move; the host hears about the drag once, in EndDrag.
            Redraw();
        }

        private void EndDrag()
        {
            if (_drag == null) return;
            _drag = null;
            if (_board.IsMouseCaptured) _board.ReleaseMouseCapture();
            Changed?.Invoke(Cage);
        }
    }
}
