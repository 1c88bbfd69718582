using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;

namespace Tortabex
{
    // The licence ribbon's per-tool gate, written from its callers: each registered tool button
    // records the licence client's verdict for its tool. Only what A.A holds as licensed reads as
    // allowed; until a refresh has run there is no answer (null), which callers read as no access.
    public static class RibbonLicenseState
    {
        private sealed class GatedButton
        {
            public PushButton Button;
            public string ToolName;
            public bool? Allowed;
            public DateTimeOffset? AppliedAt;
        }

        private static readonly object _lock = new object();
        private static readonly List<GatedButton> _buttons = new List<GatedButton>();
        private static int _refreshVersion;
        private static int _appliedVersion;

        public static void Register(PushButton button, string toolName)
        {
            if (button == null || string.IsNullOrEmpty(toolName)) return;
            lock (_lock) _buttons.Add(new GatedButton { Button = button, ToolName = toolName });
        }

        internal static IReadOnlyList<string> RegisteredToolNames
        {
            get { lock (_lock) return _buttons.Select(b => b.ToolName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
        }

        /// <summary>True when the last refresh allowed at least one tool; null before any refresh.</summary>
        internal static bool? AnyToolAllowed
        {
            get
            {
                lock (_lock)
                {
                    if (_buttons.Count == 0 || _buttons.All(b => b.Allowed == null)) return null;
                    return _buttons.Any(b => b.Allowed == true);
                }
            }
        }

        /// <summary>
        /// Re-reads every registered tool's verdict from the licence client's receipt-backed check
        /// (A.A.CheckLicense), off the UI thread: on Revit's main thread that check would only start
        /// and answer no.
        /// </summary>
        public static void RequestRefresh() => _ = Task.Run(Refresh);

        private static void Refresh()
        {
            GatedButton[] buttons;
            int version;
            lock (_lock)
            {
                buttons = _buttons.ToArray();
                version = ++_refreshVersion;
            }
            foreach (var b in buttons)
            {
                bool allowed;
                // Any fault reads as refused.
                try { allowed = !global::A.A.IsBlocked && global::A.A.CheckLicense(b.ToolName); }
                catch { allowed = false; }
                lock (_lock)
                {
                    b.Allowed = allowed;
                    b.AppliedAt = DateTimeOffset.UtcNow;
                }
            }
            lock (_lock) _appliedVersion = version;
        }

        /// <summary>The button's caption, or the fallback when it has none.</summary>
        internal static string ButtonLabel(PushButton button, string fallback)
        {
            string text = button?.ItemText;
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Replace("\n", " ").Replace("\r", " ").Trim();
        }

        internal static IReadOnlyList<ToolAccessObservation> InspectAppliedState()
        {
            lock (_lock)
            {
                return _buttons
                    .Select(b => new ToolAccessObservation(
                        ButtonLabel(b.Button, b.ToolName),
                        Pet.Tab.Name,
                        b.Button.Enabled,
                        b.Allowed switch
                        {
                            true => AppliedGate.Open,
                            false => AppliedGate.Closed,
                            _ => AppliedGate.NoDecision
                        },
                        b.AppliedAt,
                        _appliedVersion != _refreshVersion))
                    .ToArray();
            }
        }

        internal static Task<IReadOnlyList<ToolAccessObservation>> InspectAppliedStateAsync(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            return Task.FromResult(InspectAppliedState());
        }
    }
}
