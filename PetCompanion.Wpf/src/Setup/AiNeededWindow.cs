using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PetCompanion.Core.Ai;
using PetCompanion.Wpf.Dialogs;

namespace PetCompanion.Wpf.Setup;

/// <summary>
/// Said when a tool's AI feature has no brain to answer with: where the AI on this PC stands,
/// where the cloud stands, and – when the tool has one – the way to go on without AI.
/// </summary>
public sealed class AiNeededWindow : Window
{
    private AiNeededWindow(SmartPet? ai, string feature, bool cloudRefused, bool cloudReady, (string Label, Action Open)? alternative)
    {
        Title = feature;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/PetCompanion.Wpf;component/Dialogs/DialogStyles.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "PetSurface");

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(Styled(new TextBlock { Text = feature + " needs an AI to answer" }, "DialogTitle"));
        stack.Children.Add(Styled(new TextBlock { Text = LocalLine(ai), Margin = new Thickness(0, 10, 0, 0) }, "DialogSubtitle"));
        stack.Children.Add(Styled(new TextBlock { Text = CloudLine(cloudRefused, cloudReady), Margin = new Thickness(0, 6, 0, 0) }, "DialogSubtitle"));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        if (alternative is { } other)
        {
            var open = new Button { Content = other.Label, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            open.SetResourceReference(StyleProperty, "PrimaryButton");
            open.Click += (_, _) => { Close(); other.Open(); };
            buttons.Children.Add(open);
        }
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = alternative is null };
        close.SetResourceReference(StyleProperty, "SecondaryButton");
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);
        stack.Children.Add(buttons);
        Content = stack;
    }

    /// <summary>Opens the window, not modal, for <paramref name="feature"/>.</summary>
    public static void ShowFor(SmartPet? ai, string feature, bool cloudRefused, bool cloudReady, (string Label, Action Open)? alternative = null)
    {
        var window = new AiNeededWindow(ai, feature, cloudRefused, cloudReady, alternative);
        PetDialogChrome.Decorate(window);
        window.Show();
    }

    private static string LocalLine(SmartPet? ai)
    {
        if (ai is null) return "The AI on this PC is not set up.";
        if (!ai.Supported) return "This PC doesn't have enough memory for the AI on this PC.";
        return ai.State switch
        {
            SmartPetState.NeedsDownload => "The AI on this PC is on but not downloaded yet (Settings › Tortabex AI).",
            SmartPetState.Downloading => "The AI on this PC is still downloading.",
            SmartPetState.Ready or SmartPetState.Running => "The AI on this PC can't answer this one.",
            _ => "The AI on this PC is off. Turn it on in Settings › Tortabex AI; it is free and needs no account.",
        };
    }

    private static string CloudLine(bool cloudRefused, bool cloudReady) => (cloudRefused, cloudReady) switch
    {
        (true, true) => "Your account has no AI Pixels for cloud answers; they come with AI Suite.",
        (true, false) => "Cloud answers need you to sign in to your account.",
        (false, true) => "You're signed in, so cloud answers can be used where the tool allows them.",
        _ => "Cloud answers need an account with AI Suite.",
    };

    private static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(StyleProperty, style);
        return element;
    }
}
