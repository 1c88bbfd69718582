namespace Tortabex
{
    public partial class LicenseManagerWindow
    {
        /// <summary>One refresh of the account panels: its generation, the settings it reads and
        /// what it has loaded.</summary>
        private sealed class AccountRefresh
        {
        }
    }
}
