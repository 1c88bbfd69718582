using System.Windows;

namespace PetCompanion.Wpf.Chat;

/// <summary>
/// The floating window the conversation opens in when no host pane takes it. It only frames the
/// panel: the conversation itself stays with the <see cref="PetChatView"/>, which the owner
/// detaches again when the window closes.
/// </summary>
public sealed class PetChatWindow : Window
{
    public PetChatWindow(PetChatView panel, string companionName)
    {
        Title = companionName;
        // A fixed starting size: the owner places the window beside the pet from it.
        Width = 400;
        Height = 620;
        MinWidth = 300;
        MinHeight = 360;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = panel;
    }
}
