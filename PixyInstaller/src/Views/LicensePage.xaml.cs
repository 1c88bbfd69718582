using System.Windows;
using System.Windows.Controls;

namespace PixyInstaller.Views
{
    public partial class LicensePage : UserControl
    {
        private readonly MainWindow _main;

        public LicensePage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
        }

        private void ChkAccept_Changed(object sender, RoutedEventArgs e)
        {
            _main.LicenseAccepted = ChkAccept.IsChecked == true;
        }
    }
}
