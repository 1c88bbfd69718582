using System.Windows;

namespace DalvaLia.UI;

/// <summary>The add-in's plain message dialogs.</summary>
public static class TortabexDialog
{
    public static void Show(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Warn(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>True when the user takes the first choice; the button texts are named in the message.</summary>
    public static bool Confirm(string title, string message, string yes, string no)
        => MessageBox.Show(message + "\n\n" + yes + " / " + no, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}

/// <summary>Window titles.</summary>
public static class AppT
{
    public const string PanelTitle = "Tortabex";
}

/// <summary>Texts of the cloud features.</summary>
public static class CloudMessages
{
    public const string FreeExportCost = "free";
}
