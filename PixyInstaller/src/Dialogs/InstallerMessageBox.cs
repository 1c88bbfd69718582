using System.Windows;

namespace PixyInstaller.Dialogs
{
    public static class InstallerMessageBox
    {
        public static MessageBoxResult Show(Window owner, string text, string caption,
            MessageBoxButton buttons, MessageBoxImage image)
        {
            return MessageBox.Show(owner, text, caption, buttons, image);
        }
    }
}
