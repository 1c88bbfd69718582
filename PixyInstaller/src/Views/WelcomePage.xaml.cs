using System.Windows.Controls;

namespace PixyInstaller.Views
{
    public partial class WelcomePage : UserControl
    {
        public WelcomePage()
        {
            InitializeComponent();
        }
    }
}
