/*
 * Plain data shapes for license validation, trial token consumption, device details and a local
 * license cache; they hold values only and carry no logic. The request classes use snake_case
 * property names, so with default System.Text.Json options they serialize under exactly those
 * names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;

namespace Tortabex
{
    /// <summary>
    /// Validation Request
    /// </summary>
    public class LicenseValidationRequest
    {
        public string license_key { get; set; }
        public string device_fingerprint { get; set; }
        public string persistent_device_id { get; set; }
        public DeviceInfo device_info { get; set; }
        public string tool { get; set; }
        public string account_email { get; set; }
        public string app_version { get; set; }
        public string build_hash { get; set; }
        public string request_nonce { get; set; }
        public string[] capabilities { get; set; }
    }

    /// <summary>
    /// Trial Consume Token Request
    /// </summary>
    public class TrialConsumeTokenRequest
    {
        /// <summary>
        /// Starts as an empty string, so serializing a freshly built request writes "" rather than
        /// null for these three fields.
        /// </summary>
        public string license_key { get; set; } = string.Empty;

        public string device_fingerprint { get; set; } = string.Empty;

        public string persistent_device_id { get; set; } = string.Empty;

    }

    /// <summary>
    /// Trial Consume Token Response
    /// </summary>
    public class TrialConsumeTokenResponse
    {
        [JsonPropertyName("success")]
        public bool success { get; set; }

        /// <summary>
        /// Nullable, so a response that leaves out this field deserializes to null, which stays
        /// distinct from a real count of zero.
        /// </summary>
        [JsonPropertyName("remaining_tokens")]
        public int? remaining_tokens { get; set; }

        [JsonPropertyName("premium_tokens_total")]
        public int? premium_tokens_total { get; set; }
    }
    public class DeviceInfo
    {
        public string machine_name { get; set; }
        public string user_name { get; set; }
        public string os_version { get; set; }
        public bool is_vm { get; set; }
    }

    // License cache and storage structures
    public class LicenseStorageData
    {
        /// <summary>
        /// Keys that differ only in case share one entry, and the concurrent dictionary lets
        /// several threads read and update it without outside locking.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, ToolLicense> Licenses { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same case-insensitive comparer as Licenses, so a key resolves to the same entry
        /// in both maps.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> LastValidationTimes { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
