using System.Threading;
using DalvaLia.Core;

namespace Tortabex
{
    public partial class LicenseManagerWindow
    {
        /// <summary>One refresh of the account panels: its generation, the settings it reads and
        /// what it has loaded.</summary>
        private sealed class AccountRefresh
        {
            private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

            /// <param name="previous">The refresh this one supersedes; the caller has already cancelled it.</param>
            public AccountRefresh(int generation, Settings settings, AccountRefresh previous)
            {
                Generation = generation;
                Settings = settings;
                // Each read records why it failed; all of them stop when the refresh is cancelled.
                Profile = new AccountRead(_cancel.Token);
                Balance = new AccountRead(_cancel.Token);
                Devices = new AccountRead(_cancel.Token);
                ClassicDevices = new AccountRead(_cancel.Token);
                Licenses = new AccountRead(_cancel.Token);
            }

            public int Generation { get; }
            public Settings Settings { get; }
            public string Email => Settings?.CloudEmail;
            /// <summary>Whether the account's e-mail is confirmed; null until a read says so.</summary>
            public bool? EmailVerified { get; set; }
            public AccountRead Profile { get; }
            public AccountRead Balance { get; }
            public AccountRead Devices { get; }
            public AccountRead ClassicDevices { get; }
            public AccountRead Licenses { get; }

            public void Cancel() => _cancel.Cancel();
        }
    }
}
