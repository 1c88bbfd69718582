using System.Windows;
using DalvaLia.Core;

namespace DalvaLia.UI;

/// <summary>The questions asked before pixels are spent and before a paid run is cancelled.</summary>
public static class PixelSpendPrompts
{
    /// <summary>True to go ahead; skipped (true) when the user turned these questions off.</summary>
    public static bool ConfirmSpend(Window owner, string what, int? pixels, Settings settings)
    {
        if (settings?.SkipPixelSpendConfirmation == true) return true;
        string cost = pixels.HasValue ? " (" + PixyCosts.Describe(pixels.Value) + ")" : string.Empty;
        return Ask(owner, what + cost + ".\n\nContinue?");
    }

    /// <summary>True to cancel: pixels already spent on the run are not returned.</summary>
    public static bool ConfirmCancel(Window owner)
        => Ask(owner, "Cancel now? Pixels already spent on this run are not returned.");

    private static bool Ask(Window owner, string message)
        => (owner == null
               ? MessageBox.Show(message, AppT.PanelTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
               : MessageBox.Show(owner, message, AppT.PanelTitle, MessageBoxButton.YesNo, MessageBoxImage.Question))
           == MessageBoxResult.Yes;
}

/// <summary>Warns once per deletion date that a lapsed plan's cloud data is going to be deleted.</summary>
public static class CloudDataNoticeWindow
{
    public static void MaybeShow(System.DateTime deletion, Settings settings)
    {
        string key = deletion.ToUniversalTime().ToString("yyyy-MM-dd");
        if (settings == null || settings.CloudDataNoticeAck == key) return;
        settings.CloudDataNoticeAck = key;
        settings.Save();
        TortabexDialog.Warn(AppT.PanelTitle, "Your plan has lapsed. Your cloud data will be deleted on "
            + deletion.ToLocalTime().ToString("D") + " unless the plan is renewed.");
    }
}
