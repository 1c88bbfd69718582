/*
 * Lets a user edit a suggested idea and a reply email in a code-built modal dialog, then sends it
 * through an injected delegate. The constructor lays out the controls and wires each TextChanged
 * to Refresh. Refresh checks the text with FeatureSuggestion.Problem and sets the Send button and
 * status line to match. The Send click runs SendAsync, which checks the text again and disables
 * both buttons while the delegate runs under a 60-second timeout. It stores the outcome in
 * Delivery, which callers read after the dialog closes and which stays null if nothing was sent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PetCompanion.Core.Chat;

namespace PetCompanion.Wpf.Chat;

/// <summary>
/// A small modal in the product's own voice: state the idea, see exactly what is sent,
/// then send or cancel. It never asks the reporter to copy logs or diagnose the product.
/// </summary>
public sealed class FeatureSuggestionWindow : Window
{
    /// <summary>
    /// Performs the delivery; anything it throws is turned into a Failed delivery by SendAsync
    /// instead of escaping the click handler.
    /// </summary>
    private readonly Func<FeatureSuggestion, CancellationToken, Task<FeatureDelivery>> _send;
    private readonly string? _version;
    private readonly string _related;
    private readonly string _name;
    private readonly TextBox _feature;
    private readonly TextBox _email;
    private readonly TextBlock _status;
    private readonly Button _sendButton;
    private readonly Button _cancelButton;
    private bool _sending;

    public FeatureDelivery? Delivery { get; private set; }

    public FeatureSuggestionWindow(FeatureSuggestionDraft draft, string name, string email, bool emailFixed, string? version, Func<FeatureSuggestion, CancellationToken, Task<FeatureDelivery>> send)
    {
        _send = send;
        // A blank or whitespace version becomes null, so Attached leaves the version out and the
        // suggestion carries none.
        _version = string.IsNullOrWhiteSpace(version) ? null : version;
        // Trimmed once here; an empty tool after trimming is left out of the note under the
        // inputs.
        _related = draft.RelatedTool.Trim();
        _name = name.Trim();

        Title = "Suggest an idea";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        // Every style and brush key used below is looked up in this merged dictionary through
        // SetResourceReference.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/PetCompanion.Wpf;component/Dialogs/DialogStyles.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "PetSurface");

        // Box(5) gives the idea box a MinHeight of 20*5+10 = 110 and accepts Return; the
        // single-line email box gets MinHeight 32.
        _feature = Box(5);
        _email = Box();
        _feature.Text = draft.Feature;
        _email.Text = email;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 12 };
        _sendButton = new Button { Content = "Send", IsDefault = true };
        _cancelButton = new Button { Content = "Cancel", Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        _sendButton.SetResourceReference(StyleProperty, "PrimaryButton");
        _cancelButton.SetResourceReference(StyleProperty, "SecondaryButton");
        _status.SetResourceReference(ForegroundProperty, "PetNavy");

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(Styled(new TextBlock { Text = "Suggest an idea to the Tortabex team" }, "DialogTitle"));
        stack.Children.Add(Styled(new TextBlock
        {
            Text = "Edit it if you like, then send. No project, model or chat is sent.",
            Margin = new Thickness(0, 4, 0, 12),
        }, "DialogSubtitle"));

        var card = Styled(new Border(), "Card");
        var inputs = new StackPanel();
        inputs.Children.Add(Styled(new TextBlock { Text = "Your idea" }, "GroupHeader"));
        inputs.Children.Add(_feature);
        // With a fixed email the address appears only in the note, and _email is never added to
        // the layout, though its Text still flows into Current and is sent.
        if (emailFixed)
        {
            inputs.Children.Add(Styled(new TextBlock { Text = Attached(email), Margin = new Thickness(0, 8, 0, 0) }, "NoteText"));
        }
        else
        {
            inputs.Children.Add(Styled(new TextBlock { Text = "Your email, for the reply", Margin = new Thickness(0, 12, 0, 4) }, "FieldLabel"));
            inputs.Children.Add(_email);
            // Passing null makes the note read "Also sent: " followed by only the tool and
            // version.
            inputs.Children.Add(Styled(new TextBlock { Text = Attached(null), Margin = new Thickness(0, 8, 0, 0) }, "NoteText"));
        }
        card.Child = inputs;
        stack.Children.Add(card);
        stack.Children.Add(_status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(_cancelButton);
        buttons.Children.Add(_sendButton);
        stack.Children.Add(buttons);
        Content = stack;

        _feature.TextChanged += (_, _) => Refresh();
        _email.TextChanged += (_, _) => Refresh();
        _sendButton.Click += async (_, _) => await SendAsync();
        // Refuses to close while a send is in flight, so the window stays open until the delegate
        // completes or throws; Cancel is disabled for the same span.
        Closing += (_, e) => { if (_sending) { e.Cancel = true; } };
        Loaded += (_, _) =>
        {
            _feature.Focus();
            // Puts the caret after the prefilled draft so typing continues it.
            _feature.CaretIndex = _feature.Text.Length;
        };
        // Sets the Send button state for the prefilled draft before the window is shown.
        Refresh();
    }

    /// <summary>
    /// Joins the reply address, related tool and version with " · ", skipping any that are absent.
    /// With email null, tool "export" and no version it returns "Also sent: tool: export"; with
    /// email null and neither item it returns just "Also sent: ".
    /// </summary>
    private string Attached(string? email)
    {
        var items = new List<string>();
        if (email is not null)
        {
            items.Add("Replies go to " + email);
        }

        if (_related.Length > 0)
        {
            items.Add("tool: " + _related);
        }

        if (_version is not null)
        {
            items.Add("Tortabex " + _version);
        }

        var list = string.Join(" · ", items);
        return email is null ? "Also sent: " + list : list;
    }

    /// <summary>
    /// Rebuilt from the controls on every read; the second argument is always empty, and the email
    /// is trimmed while the idea text is passed as typed.
    /// </summary>
    private FeatureSuggestion Current => new(_feature.Text, "", _related, _version, _name, _email.Text.Trim());

    private void Refresh()
    {
        var problem = Current.Problem();
        if (!_sending)
        {
            // While sending, the button stays disabled whatever the validity; SendAsync sets it
            // again afterwards.
            _sendButton.IsEnabled = problem is null;
        }

        // After a successful send the thank-you text is kept instead of being replaced by
        // validation text.
        if (Delivery?.State != FeatureDeliveryState.Sent)
        {
            // An empty idea shows no message even when Problem reports one, so a blank form opens
            // without an error.
            _status.Text = _feature.Text.Trim().Length == 0 ? "" : problem ?? "";
        }
    }

    private async Task SendAsync()
    {
        // Stops a second send, such as Enter through IsDefault, while one is running or after
        // success.
        if (_sending || Delivery?.State == FeatureDeliveryState.Sent)
        {
            return;
        }

        var suggestion = Current;
        var problem = suggestion.Problem();
        if (problem is not null)
        {
            _status.Text = problem;
            return;
        }

        _sending = true;
        _sendButton.IsEnabled = false;
        _cancelButton.IsEnabled = false;
        _status.Text = "Sending…";
        try
        {
            // The token cancels after 60 seconds; a cancellation exception from the delegate ends
            // up in the catch below as a Failed delivery.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            Delivery = await _send(suggestion, cts.Token);
        }
        catch (Exception exception)
        {
            Delivery = new FeatureDelivery(FeatureDeliveryState.Failed, "The suggestion couldn't be sent: " + exception.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the window can be closed again; Send is left
            // disabled here because the branch below decides its state.
            _sending = false;
            _cancelButton.IsEnabled = true;
        }

        if (Delivery.State == FeatureDeliveryState.Sent)
        {
            _status.Text = "Sent to the Tortabex team. Thank you!";
            // Read-only boxes stop further edits, so the sent text and the thank-you message stay
            // as shown.
            _feature.IsReadOnly = _email.IsReadOnly = true;
            _cancelButton.Content = "Close";
            _cancelButton.Margin = new Thickness(0);
            _sendButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            _status.Text = Delivery.Message + " Your text is still here; you can try again.";
            _sendButton.Content = "Try again";
            // Retry is offered only if the current text still passes validation.
            _sendButton.IsEnabled = Current.Problem() is null;
        }
    }

    /// <summary>
    /// Returns the element with its own type so it can be styled inline inside Children.Add.
    /// </summary>
    private static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(StyleProperty, style);
        return element;
    }

    /// <summary>
    /// Multi-line boxes grow with content up to 260 pixels, then scroll; single-line boxes center
    /// their text vertically.
    /// </summary>
    private static TextBox Box(int lines = 1)
    {
        var box = new TextBox
        {
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = lines > 1,
            FontSize = 13,
            MinHeight = lines > 1 ? 20 * lines + 10 : 32,
            MaxHeight = lines > 1 ? 260 : double.PositiveInfinity,
            VerticalScrollBarVisibility = lines > 1 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            VerticalContentAlignment = lines > 1 ? VerticalAlignment.Top : VerticalAlignment.Center,
            Padding = new Thickness(8, 5, 8, 5),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
        };
        box.SetResourceReference(BorderBrushProperty, "PetLine");
        box.SetResourceReference(ForegroundProperty, "PetNavy");
        return box;
    }
}
