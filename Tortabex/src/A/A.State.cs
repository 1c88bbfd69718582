// The licence client's state (class A's fields), declared from how its files use them.
// The XOR-obscured licence-server address can't be had here: its bytes stay empty, so the
// address decodes to nothing and every call to that server fails closed. Nothing is decoded
// or replaced by plain text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tortabex;

namespace A
{
    public static partial class A
    {
        private static readonly byte[] _encryptedServerUrl = Array.Empty<byte>();
        private static readonly byte[] _urlXorKey = Array.Empty<byte>();

        private static readonly object _cacheLock = new object();
        private static readonly object _loadLock = new object();
        private static readonly object _verificationWindowLock = new object();
        private static readonly object _trialRunLock = new object();
        private static readonly object _localStoreWrite = new object();
        private static readonly object _backgroundCheckLock = new object();
        private static readonly object _apiClientLock = new object();

        private static ConcurrentDictionary<string, ToolLicense> _cachedLicenses = new ConcurrentDictionary<string, ToolLicense>(StringComparer.OrdinalIgnoreCase);
        private static ConcurrentDictionary<string, DateTime> _lastValidationTime = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static bool _licensesLoaded;
        private static bool _licenseFileSaveBlocked;

        /// <summary>Per tool: the last verdict and the instant it stops counting.</summary>
        private static readonly ConcurrentDictionary<string, (bool valid, DateTime expiry)> _licenseStatusCache = new ConcurrentDictionary<string, (bool valid, DateTime expiry)>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, Task<bool>> _inFlightChecks = new ConcurrentDictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, byte> _needsInternetConfirmation = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, VerifiedReceipt> _verifiedReceipts = new ConcurrentDictionary<string, VerifiedReceipt>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, (string, string, DateTime)> _definitiveRefusals = new ConcurrentDictionary<string, (string, string, DateTime)>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, (DateTime, int)> _leaseRecoverySchedule = new ConcurrentDictionary<string, (DateTime, int)>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, Task<bool>> _leaseRecoveryInFlight = new ConcurrentDictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, byte> _rejectedLeaseDigests = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte> _paidUpdateKeys = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DateTime> _backgroundCheckStarted = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _legacyTrialRuns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string _currentVersion;
        private static string _pendingUpdateVersion;
        private static string _pendingUpdateMessage;
        private static bool _pendingUpdateStartupPrompt;
        private static bool _isVerificationWindowVisible;
        private static int _paidUpdateNudgeShown;
        private static int _selfUninstallScheduled;
        private static int _updateRequiredDialogShown;

        /// <summary>Backing fields of LastErrorMessage and LastActivationSuccessMessage.</summary>
        private static string icm;
        private static string icp;

        private static ApiClient _apiClient;

        /// <summary>The licence server's API client, made once on the server address (hidden: empty here, so every call fails).</summary>
        private static ApiClient D()
        {
            lock (_apiClientLock)
            {
                return _apiClient ??= new ApiClient(BuildServerUrl());
            }
        }
    }
}
