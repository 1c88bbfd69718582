using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PetCompanion.Wpf.Setup;

/// <summary>
/// The AI Suite plans on their own: the plans card of <see cref="AiChoiceCards"/> for an account
/// that picked the cloud without a plan or Pixels, with a button to close it.
/// </summary>
public sealed class AiSuitePlansWindow : Window
{
    public AiSuitePlansWindow(AiAccountView account)
    {
        Title = "AI Suite plans";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/PetCompanion.Wpf;component/Dialogs/DialogStyles.xaml", System.UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "PetSurface");

        var plans = new AiChoiceCards(compact: true, plansOnly: true);
        plans.Show(account, null, "Pixy");

        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        close.SetResourceReference(StyleProperty, "SecondaryButton");
        close.Click += (_, _) => Close();

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(plans);
        stack.Children.Add(close);
        Content = stack;
    }
}
