global using LicenseService = A.A;
// Types of the licence client (class A) that its own files use but do not hold, written from
// their callers. They carry values only: no hidden string is decoded or replaced here.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace A
{
    public static partial class A
    {
        /// <summary>Answer of a trial-reservation call: its kind, the refusal reason, a note for the log and the body.</summary>
        public sealed class cjf
        {
            public cje Kind { get; set; }
            public string Reason { get; set; }
            public string Note { get; set; }
            public JsonElement Root { get; set; }

            /// <summary>A failed answer, the outcome callers give when a start could not be confirmed.</summary>
            public static cjf A() => new cjf { Kind = cje.Failed };

            /// <summary>The body's string property of that name, or null when it is absent or not a string.</summary>
            public string A(string name)
            {
                if (name == null || Root.ValueKind != JsonValueKind.Object) return null;
                return Root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
            }
        }

        /// <summary>Outcome of a trial registration.</summary>
        public sealed class cjb
        {
            public bool Success { get; set; }
            public string LicenseKey { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public string Error { get; set; }
        }

        /// <summary>The upgrade quote the licence server offers for a trial key.</summary>
        public sealed class UpgradeOffer
        {
            public string Url { get; set; }
            public string Tier { get; set; }
            public decimal Credit { get; set; }
            public List<UpgradeQuote> Quotes { get; } = new List<UpgradeQuote>();
        }

        public sealed class UpgradeQuote
        {
            public string Target { get; set; }
            public decimal Pay { get; set; }
            public decimal ListPrice { get; set; }
        }

        /// <summary>A signed offline receipt that passed verification, kept until it expires.</summary>
        private sealed class VerifiedReceipt
        {
            public DateTime ExpiryUtc { get; set; }
            public DateTime ServerTimeUtc { get; set; }
            public HashSet<string> Tools { get; set; }
            public DateTime NotBeforeUtc { get; set; }
            public string PlanType { get; set; }
        }

        /// <summary>Outcome of spending a trial click.</summary>
        private enum TrialClickResult { Ok, Refused, Failed }

        /// <summary>Error body of a refused licence call: the server's reason code and message.</summary>
        public sealed class LicenseErrorResponse
        {
            [JsonPropertyName("reason")]
            public string Reason { get; set; }
            [JsonPropertyName("message")]
            public string Message { get; set; }
        }

        /// <summary>Body of a tool-use (balance debit) call: the tool tag that is charged.</summary>
        public sealed class ToolUseRequestBody
        {
            [JsonPropertyName("tool")]
            public string Tool { get; set; }
        }
    }
}
