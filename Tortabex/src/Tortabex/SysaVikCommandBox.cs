/*
 * A toolbar control that stays a small square button until it is clicked, then opens into a
 * one-line prompt for an AI request, with a scrolling message line over the input for replies. The
 * width of `_frame` is the main piece of state: `TargetWidth` works it out from the header's
 * width, `MinLeft` and the text on show, and `SetOpen`, `Resize` and `HoverName` animate or set
 * it. `Send` checks readiness, awaits `SysaVikCommand.RunAsync` and then either keeps a follow-up
 * question going in `_earlier` or shows a result, which `SettleLater` clears after a few seconds.
 * The flags `_open`, `_busy`, `_showingMessage` and `_earlier` decide whether focus loss, Escape
 * or the timer may close the box. `UpdateReady` follows the answering pet's `Changed` event to
 * keep the tooltip current, and `Unloaded` drops that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PetCompanion.Core.Ai;

namespace Tortabex
{
    /// <summary>
    /// AI command box that expands from a compact toolbar button into a
    /// one-line prompt with a scrolling message line.
    /// </summary>
    internal sealed class SysaVikCommandBox : Grid
    {
        /// <summary>
        /// `Show` puts this idle text back into `_placeholder` whenever it is given null or empty
        /// text.
        /// </summary>
        private const string Prompt = "Ask AI to set it up…";
        /// <summary>
        /// Side length of the closed square frame, the lower bound for every width `TargetWidth`
        /// returns, and the default for `MinLeft`.
        /// </summary>
        private const double Collapsed = 34d;
        private const string RemoteRouteHint = "Describe what to set up (remote AI)";
        private const string LocalRouteHint = "Describe what to set up (local AI)";

        /// <summary>
        /// Passed unchanged to `SysaVikCommand.RunAsync` on every send.
        /// </summary>
        private readonly string _toolId;
        private readonly TextBox _input;
        private readonly TextBlock _placeholder;
        private readonly TextBlock _status;
        private readonly Border _frame;
        private readonly Border _send;
        private readonly Grid _field;
        /// <summary>
        /// The pet whose `Changed` event is subscribed; it is kept so the handler can be removed
        /// when the answering pet changes or the control unloads.
        /// </summary>
        private SmartPet _watched;
        /// <summary>
        /// `Send` cancels and replaces this on each run, and `Unloaded` cancels it.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// True while `RunAsync` is awaited; it blocks new sends, the hover name, closing on focus
        /// loss, the settle timer and tooltip updates in `UpdateReady`.
        /// </summary>
        private bool _busy;
        private bool _open;
        private bool _ready;
        private string _earlier;          // the conversation so far, while a question is open
        private FrameworkElement _thinking;
        private TextBlock _hoverName;
        /// <summary>
        /// The last question the AI asked, passed as the prior question on the next send and
        /// cleared together with `_earlier`.
        /// </summary>
        private string _lastQuestion;
        private ScrollViewer _messageScroll;
        private FrameworkElement _messageLine;
        /// <summary>
        /// True while `_placeholder` holds a message rather than the idle prompt; width measuring,
        /// arrow-key scrolling and the focus-loss close all read it.
        /// </summary>
        private bool _showingMessage;
        /// <summary>
        /// A single timer; `SettleLater` replaces it and every `Show` stops it, so a newer message
        /// is never cleared by an older timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _settle;

        /// <summary>The console never grows left of this edge.</summary>
        public double MinLeft { get; set; } = Collapsed;

        /// <summary>Hands the status line over to the caller, detaching it
        /// from the box.</summary>
        public TextBlock TakeStatus()
        {
            var owner = _status.Parent as Panel;           // the box stops owning it
            if (owner != null) owner.Children.Remove(_status);
            // Nothing else in this class writes to `_status`, so once detached its text and
            // visibility belong entirely to the caller.
            _status.Margin = new Thickness(2, 3, 0, 0);
            return _status;
        }

        /// <summary>
        /// The control's grandparent, used as the space the box may grow into; it is null before
        /// the control is in the tree or when either parent is not a FrameworkElement.
        /// </summary>
        private FrameworkElement Header
        {
            get { return ((Parent as FrameworkElement)?.Parent) as FrameworkElement; }
        }

        /// <summary>
        /// Closed gives Collapsed, and an unmeasured header gives 180. Otherwise the room is the
        /// header width less 8 and `MinLeft`, the base is 36% of the header (at least 150), and the
        /// measured text can push past the base up to the room. Example: header 600 and MinLeft 34
        /// give room 558 and base 216; text needing 300 gives 300.
        /// </summary>
        private double TargetWidth()
        {
            if (!_open) return Collapsed;
            double headerWidth = Header?.ActualWidth ?? 0;
            if (headerWidth <= 0) return 180;
            double room = Math.Max(Collapsed, headerWidth - 8 - MinLeft);
            double target = Math.Min(room, Math.Max(150, headerWidth * 0.36));
            // Grow with the text rather than pre-committing to the maximum.
            double natural = 0;
            try
            {
                // Typed text is measured only while the input is focused; otherwise a shown
                // message is measured, but not while the spinner is up.
                bool typing = _input.Text.Length > 0 && _input.IsKeyboardFocused;
                bool showingMessage = !typing && _showingMessage && _thinking.Visibility != Visibility.Visible;
                string label = typing ? _input.Text
                             : showingMessage ? _placeholder.Text
                             : "";
                if (!string.IsNullOrEmpty(label))
                {
                    var ft = new System.Windows.Media.FormattedText(label,
                        System.Globalization.CultureInfo.CurrentCulture, _input.FlowDirection,
                        new Typeface(_input.FontFamily, _input.FontStyle,
                                     typing ? _input.FontWeight : _placeholder.FontWeight, _input.FontStretch),
                        typing ? _input.FontSize : _placeholder.FontSize, Brushes.Black,
                        System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    // text + margins + send button + chrome
                    natural = ft.WidthIncludingTrailingWhitespace + 8 + Collapsed + 14
                            + (_thinking.Visibility == Visibility.Visible ? 22 : 0);
                }
            }
            catch { }
            // The final clamp keeps the result between Collapsed and the available room.
            return Math.Max(Collapsed, Math.Min(room, Math.Max(target, natural)));
        }

        private void Resize(bool animate)
        {
            double target = TargetWidth();
            if (animate)
            {
                PixyMotion.AnimateWidth(_frame, target);
            }
            else
            {
                // A running width animation takes precedence over the local value, so it is
                // removed first or the assignment would have no visible effect.
                _frame.BeginAnimation(WidthProperty, null);
                _frame.Width = target;
            }
        }

        private void HoverName(bool show)
        {
            // Only the closed, idle button reveals the name; the open box shows the input instead.
            if (_open || _busy) return;
            try
            {
                double width = Collapsed;
                if (show)
                {
                    // The name is measured with unbounded space so its desired width is not
                    // limited by the currently clipped frame.
                    _hoverName.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    width = Collapsed + _hoverName.DesiredSize.Width + 4;
                }
                // The name stays visible on shrink too; the frame's clipping hides it once the
                // width returns to Collapsed.
                _hoverName.Visibility = Visibility.Visible;
                PixyMotion.AnimateWidth(_frame, width);
            }
            catch { }
        }

        /// <summary>Scroll the single-line message horizontally in either direction.</summary>
        private void ScrollMessage(double by)
        {
            try
            {
                // The offset is clamped to 0..ScrollableWidth; at offset 10, a step of -40 lands
                // on 0.
                _messageScroll.ScrollToHorizontalOffset(
                    Math.Max(0, Math.Min(_messageScroll.ScrollableWidth,
                                         _messageScroll.HorizontalOffset + by)));
            }
            catch { }
        }

        /// <summary>
        /// The grid's row 0 holds the frame, and row 1 holds the status line until `TakeStatus`
        /// removes it.
        /// </summary>
        public SysaVikCommandBox(string toolId)
        {
            _toolId = toolId;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The field starts collapsed and transparent; `SetOpen` makes it visible and fades it.
            _field = new Grid { Visibility = Visibility.Collapsed, Opacity = 0 };
            _input = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 2, 0),
            };
            _input.AcceptsReturn = false;
            _input.TextWrapping = TextWrapping.NoWrap;
            // The margin and trimming set here are overridden below, once the text moves into the
            // scroll viewer.
            _placeholder = new TextBlock
            {
                Text = Prompt,
                FontSize = 11.5,
                Foreground = PixyStyles.TextSecondaryBrush,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _field.Children.Add(_input);

            _thinking = PixyMotion.CreateSpinner(13, PixyStyles.PrimaryBlueBrush);
            _thinking.Margin = new Thickness(8, 0, 0, 0);
            _thinking.Visibility = Visibility.Collapsed;

            // One-line brief, reading between the pet and the AI button.
            _placeholder.Margin = new Thickness(6, 0, 0, 0);
            _placeholder.TextTrimming = TextTrimming.None;   // scroll instead of "..."
            // The scrollbar is hidden, so scrolling happens only through `ScrollMessage`; with
            // `CanContentScroll` false the offsets are in pixels, matching the 40-pixel arrow
            // step.
            _messageScroll = new ScrollViewer
            {
                Content = _placeholder,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false,
                CanContentScroll = false,
            };
            var messageGrid = new Grid { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 0, 0) };
            messageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            messageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            messageGrid.Children.Add(_thinking);
            Grid.SetColumn(_messageScroll, 1);
            messageGrid.Children.Add(_messageScroll);
            _messageLine = messageGrid;
            messageGrid.IsHitTestVisible = false;            // mouse passes to the input
            messageGrid.PreviewMouseWheel += (_, e) =>
            {
                // One wheel notch (delta 120) moves 40 px, and scrolling down moves toward the end
                // of the text.
                ScrollMessage(-e.Delta / 3d);
                e.Handled = true;
            };
            messageGrid.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _input.Focus();
                e.Handled = true;
            };
            // The message grid shares the field's single cell with the input and is drawn over it.
            _field.Children.Add(messageGrid);
            row.Children.Add(_field);

            // Hover reveals the AI name between the bar's left edge and the
            // fixed button.
            _hoverName = new TextBlock
            {
                Text = PixyStyles.AiEndpointName, FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = PixyStyles.PrimaryBlueBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 2, 0), TextWrapping = TextWrapping.NoWrap,
            };
            row.Children.Add(_hoverName);

            _send = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(3, 0, 3, 0),
                Background = PixyStyles.PrimaryBlueBrush, Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "↑", Foreground = Brushes.White, FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(_send, 1);
            row.Children.Add(_send);

            // Right alignment makes growth extend leftward, and `ClipToBounds` hides the content
            // that does not fit while the width animates.
            _frame = new Border
            {
                Width = Collapsed, Height = Collapsed, CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = PixyStyles.CardBorderBrush,
                Background = Brushes.White,
                Child = row,
                HorizontalAlignment = HorizontalAlignment.Right,
                ClipToBounds = true,
            };
            Children.Add(_frame);

            _status = new TextBlock
            {
                FontSize = 10.5, Foreground = PixyStyles.TextSecondaryBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 3, 0, 0), Visibility = Visibility.Collapsed,
                TextAlignment = TextAlignment.Left,
            };
            Grid.SetRow(_status, 1);
            Children.Add(_status);

            _input.TextChanged += (_, __) =>
            {
                // The overlaid prompt or message hides as soon as anything is typed.
                _placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_open) Resize(animate: true);
            };
            Loaded += (_, __) =>
            {
                var header = Header;
                // The subscription waits for Loaded because `Header` is null until the control is
                // placed in its parents; a header resize snaps the width without animation.
                if (header != null) header.SizeChanged += (_, __2) => { if (_open) Resize(false); };
            };

            _input.GotKeyboardFocus += (_, __) =>
            {
                _frame.BorderBrush = PixyStyles.PrimaryBlueBrush;
                if (_open) Resize(animate: true);
            };
            _input.LostKeyboardFocus += (_, __) =>
            {
                _frame.BorderBrush = PixyStyles.CardBorderBrush;
                if (_open && !_busy) Resize(animate: true);
                // The box closes on blur only when idle, with no message, no typed text and no
                // open question.
                if (!_busy && !_showingMessage && _input.Text.Trim().Length == 0 && _earlier == null)
                    SetOpen(false);
            };

            _input.PreviewKeyDown += (_, e) =>
            {
                // With `AcceptsReturn` false, Enter never inserts a line and always tries to send.
                if (e.Key == Key.Enter) { e.Handled = true; Send(); }
                else if ((e.Key == Key.Left || e.Key == Key.Right) && _input.Text.Length == 0 && _showingMessage)
                {
                    e.Handled = true;
                    ScrollMessage(e.Key == Key.Right ? 40 : -40);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    // Escape drops the whole conversation, restores the idle prompt and closes the
                    // box.
                    _input.Clear(); _earlier = null; _lastQuestion = null;
                    Show(null, false);
                    SetOpen(false);
                }
            };

            _frame.MouseEnter += (_, __) => HoverName(true);
            _frame.MouseLeave += (_, __) => HoverName(false);

            _send.MouseLeftButtonUp += (_, __) =>
            {
                // The first click only opens the box; the next click sends.
                if (!_open) { SetOpen(true); return; }
                Send();
            };

            // Probe readiness again once the dispatcher has caught up after loading.
            Loaded += (_, __) => Dispatcher.BeginInvoke((Action)UpdateReady,
                System.Windows.Threading.DispatcherPriority.Background);

            Unloaded += (_, __) =>
            {
                // Unsubscribing stops the pet's event from calling into this unloaded control, and
                // any pending request is cancelled.
                if (_watched != null) _watched.Changed -= OnAiChanged;
                _watched = null;
                try { _cancel?.Cancel(); } catch { }
            };
        }

        private void SetOpen(bool open)
        {
            // Repeated calls with the same state do nothing, so the width animation and fade are
            // not restarted.
            if (_open == open) return;
            _open = open;
            // The field is made visible in both directions so a closing fade can be seen; when
            // closing, it is collapsed only after the width animation completes.
            _field.Visibility = Visibility.Visible;
            _hoverName.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            // `_open` is already updated, so `TargetWidth` returns Collapsed when closing.
            PixyMotion.AnimateWidth(_frame, TargetWidth(), () =>
            {
                if (!open) _field.Visibility = Visibility.Collapsed;
            });
            PixyMotion.Fade(_field, open ? 1 : 0);
            _send.ToolTip = open ? (object)"Apply the brief" : null;
            // Focus is deferred to Input priority so it runs after the field has become visible,
            // since a collapsed element cannot take focus.
            if (open) Dispatcher.BeginInvoke((Action)(() => _input.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private static TextBlock Tip(string text)
        {
            // Tooltips wrap at 280 px so long prompts or change lists stay readable.
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 280 };
        }

        // ---------- readiness ----------

        private void OnAiChanged()
        {
            // `BeginInvoke` queues `UpdateReady` onto this control's dispatcher, so it runs on the
            // UI thread whichever thread raised `Changed`.
            try { Dispatcher.BeginInvoke((Action)UpdateReady); }
            catch { }
        }

        private void UpdateReady()
        {
            SmartPet pet;
            ToolAiRoute route = PatternUI.AiRoute(out pet, false);
            // Any route other than None counts as ready; the route also picks the remote or local
            // hint below.
            _ready = route != ToolAiRoute.None;
            // Follow the pet that answers so the tooltip refreshes whenever its
            // AI readiness changes.
            if (pet != null && !ReferenceEquals(pet, _watched))
            {
                if (_watched != null) _watched.Changed -= OnAiChanged;
                _watched = pet;
                pet.Changed += OnAiChanged;
            }
            // While a send is running, `Send` owns the input state and tooltip; the pet
            // subscription above is still kept current. `Send` calls this method again after
            // clearing `_busy`.
            if (_busy) return;
            _input.IsEnabled = true;
            _send.Opacity = 1;
            _frame.ToolTip = Tip(PixyLocalizer.T(!_ready ? PixyStyles.AiEndpointSetupHint
                                               : route == ToolAiRoute.Remote ? RemoteRouteHint
                                               : LocalRouteHint));
        }

        // ---------- conversation ----------

        private async void Send()
        {
            // The flow is: check readiness, disable the input, show the spinner, await the
            // command, then show either a follow-up question or a final result.
            string text = _input.Text.Trim();
            if (_busy || text.Length == 0) return;

            SmartPet pet;
            // When the AI is not ready, the tooltip is refreshed and the setup gate is shown; the
            // typed text stays in the input.
            if (!PatternUI.LocalAiReady(out pet))
            {
                UpdateReady();
                SysaVikGate.ShowNeeded(PixyStyles.AiEndpointName, false, null);
                return;
            }
            var window = Window.GetWindow(this);
            // `RunAsync` needs the owning window, so a detached control cannot send.
            if (window == null) return;

            _busy = true;
            _input.IsEnabled = false;
            _send.Opacity = 0.5;
            _input.Clear();
            Show("Thinking…", false, thinking: true);
            _frame.ToolTip = Tip(PixyStyles.AiEndpointName + " · “" + text + "”");
            PixyMotion.Pulse(_send, true);
            _cancel?.Cancel();
            _cancel = new CancellationTokenSource();
            // Captured before the await so the question this answer responds to is sent, even if
            // state changes later.
            string priorQuestion = _lastQuestion;

            SysaVikCommand.Outcome outcome;
            try
            {
                outcome = await SysaVikCommand.RunAsync(window, _toolId, text, _earlier,
                                                       priorQuestion, _cancel.Token);
            }
            catch (OperationCanceledException) { _busy = false; PixyMotion.Pulse(_send, false); return; }
            catch (Exception ex) { outcome = new SysaVikCommand.Outcome { Problem = ex.Message }; }

            _busy = false;
            PixyMotion.Pulse(_send, false);
            UpdateReady();

            if (outcome.Question != null)
            {
                // Example: with no earlier history, "dark mode" followed by the question "Which
                // panel?" becomes "User: dark mode\nQuestion: Which panel?", because Trim removes
                // the leading newline from the empty start.
                _earlier = (_earlier + "\nUser: " + text + "\nQuestion: " + outcome.Question).Trim();
                _lastQuestion = outcome.Question;
                // Options already applied before the question is asked are counted in front of it,
                // as in "Updated 2 · ".
                string prefix = outcome.Changes.Count > 0
                    ? "Updated " + outcome.Changes.Count + " · " : "";
                Show(prefix + outcome.Question, problem: false, question: true);
                // Keep the conversation going in place: the answer returns to this
                // input rather than requiring the click back out into the chat.
                _input.Clear();
                _input.Focus();
                return;
            }

            // A reply without a question ends the conversation, so the next send starts fresh.
            _earlier = null;
            _lastQuestion = null;
            if (outcome.Changes.Count > 0)
            {
                // Without a summary, one change reads "Updated 1 option" and three read "Updated 3
                // options".
                string summary = outcome.Summary
                    ?? "Updated " + outcome.Changes.Count + (outcome.Changes.Count == 1 ? " option" : " options");
                Show(summary + (outcome.Problem != null ? ". " + outcome.Problem : ""),
                     problem: outcome.Problem != null);
                // The tooltip lists every changed option after the summary.
                _frame.ToolTip = Tip(summary + " · " + string.Join(", ", outcome.Changes));
                PixyMotion.Flash(_frame, outcome.Problem == null);
            }
            else
            {
                Show(outcome.Problem ?? "No changes for that, try being more specific.",
                     problem: outcome.Problem != null);
                if (outcome.Problem != null) PixyMotion.Flash(_frame, false);
            }
            _input.Clear();
            // Problems stay on screen for 9 seconds and successes for 6 before the box settles.
            SettleLater(outcome.Problem != null ? 9 : 6);
        }

        /// <summary>Let a result be read, then return to the idle prompt.</summary>
        private void SettleLater(int seconds)
        {
            _settle?.Stop();
            _settle = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };
            _settle.Tick += (_, __) =>
            {
                _settle.Stop();
                // If the user has resumed typing, focused the input or a question is open, the
                // timer ends without restarting and the box stays as it is.
                if (_busy || _earlier != null || _input.Text.Length > 0
                    || _input.IsKeyboardFocused) return;
                Show(null, false);
                SetOpen(false);
            };
            _settle.Start();
        }

        /// <summary>
        /// Null or empty text restores the idle prompt and refreshes readiness. Any other text
        /// opens the box if needed and fades in, coloured red for a problem, blue for a question or
        /// while thinking, green for a result, and grey when idle.
        /// </summary>
        private void Show(string text, bool problem, bool question = false, bool thinking = false)
        {
            _settle?.Stop();
            _showingMessage = !string.IsNullOrEmpty(text);
            _thinking.Visibility = thinking ? Visibility.Visible : Visibility.Collapsed;
            _placeholder.Text = _showingMessage ? text : Prompt;
            _placeholder.Foreground = problem ? PixyStyles.AccentRedBrush
                                    : question || thinking ? PixyStyles.PrimaryBlueBrush
                                    : _showingMessage
                                        ? new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x4F))
                                    : PixyStyles.TextSecondaryBrush;
            _placeholder.FontWeight = question ? FontWeights.SemiBold : FontWeights.Normal;
            // Hit testing is enabled only for a finished message, so the wheel and click handlers
            // work then; otherwise the mouse reaches the input.
            if (_messageLine != null) _messageLine.IsHitTestVisible
                = _showingMessage && !thinking;
            // Each new message starts scrolled to its beginning.
            try { _messageScroll?.ScrollToHorizontalOffset(0); } catch { }
            if (!_showingMessage)
            {
                UpdateReady();
                return;
            }
            // `SetOpen` already animates to the target width, so `Resize` is needed only when the
            // box is already open.
            if (!_open) SetOpen(true);
            else Resize(animate: true);
            PixyMotion.FadeIn(_placeholder, 2);
        }
    }
}
