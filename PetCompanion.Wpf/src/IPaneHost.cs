using System.Windows;

namespace PetCompanion.Wpf;

/// <summary>Lets overlays show themselves inside the companion window.</summary>
public interface IPaneHost
{
    bool Show(FrameworkElement view);
    void Hide();
}
