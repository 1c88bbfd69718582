/*
 * Keeps an in-process roster of open interactive tool windows. Each window has a ToolBinder that
 * maps schema setting keys to get, set and active delegates, and callers use it to read, propose,
 * apply and undo setting changes. Attach registers a window once it has loaded, starts a
 * three-second watcher that journals manual edits to PixyActivity, and drops the window when it
 * closes. ProposeAsync canonicalises the requested values, probes them against the live controls
 * on the window's dispatcher, and stores what would be applied under a random id. ApplyAsync
 * consumes that id once: it applies at once, or parks the values in Pending until the tool opens.
 * Every apply that moves a control pushes a before/after checkpoint that RestoreAsync pops to
 * undo; Gate guards the shared collections, and control access runs on each window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;
using Tortabex.Bim;
using Tortabex.PatternLab;
using Tortabex.Relations;
namespace Tortabex.Pet.ToolSettings;
/// <summary>Process-local, explicit roster of interactive tool settings.</summary>
internal static class PixyToolSettings
{
    /// <summary>
    /// Window for folding manual edits into one activity entry. NoteChanges resets EditAtUtc on
    /// every change, so edits at 0 s, 10 s and 25 s all land in one entry: each gap (10 s, then 15
    /// s) is under 20 s.
    /// </summary>
    static readonly TimeSpan EditRun = TimeSpan.FromSeconds(20);
    /// <summary>
    /// One lock guards Open, Proposals, Pending, _historyEpoch, _lastChanged and every tool's
    /// History list.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Holds at most one entry per window, because EnsureOpen removes any older entry for the same
    /// window. Several entries may share a tool id, and Find returns the newest.
    /// </summary>
    static readonly List<OpenTool> Open = new();
    /// <summary>
    /// Keyed by the id from NewId, compared ordinally. Expired entries are pruned only when a new
    /// proposal is stored, and ApplyAsync also rejects them by age.
    /// </summary>
    static readonly Dictionary<string, Proposal> Proposals = new(StringComparer.Ordinal);
    /// <summary>
    /// Values accepted for a tool that was closed at the time, at most one per tool id. A later
    /// apply for the same closed tool overwrites the earlier one.
    /// </summary>
    static readonly Dictionary<string, Proposal> Pending = new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan ProposalLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Keys rejected when the statistics pattern tool is set to a lab picture type. In a non-lab
    /// picture type, keys starting with "Lab " are rejected instead; see Applicable and
    /// ProbeProposal.
    /// </summary>
    static readonly HashSet<string> PatternClassicOnly = new() { "ADDINSDIR", "Alternating", "ApplyFluidBandFill", "Boundary", "Fill Color Assignments", "Cell size", "Cell size Click here then drag mouse or use arrows", "d_Cell_Size", "d_Cell_Gap", "d_Cell_Gap_Click_here_then_drag_mouse_or_use_arrows", "Distribution Direction", "Distribution_Direction", "diskPath" };

    /// <summary>
    /// Per-window state: the binder, the last observed values for change journaling, and the undo
    /// history.
    /// </summary>
    sealed class OpenTool
    {
        public string ToolId;
        public Window Window;
        public ToolBinder Binder;
        public DateTime OpenedUtc;
        /// <summary>
        /// Null until Snapshot runs; NoteChanges does nothing while it is null.
        /// </summary>
        public Dictionary<string, string> Seen;
        public string SeenContext = "";
        /// <summary>
        /// Values at the start of the current run of folded manual edits, used as the "from" side
        /// of the run's entry.
        /// </summary>
        public Dictionary<string, string> EditBase;
        /// <summary>
        /// The activity entry being rewritten during a run. Setting it to null after a programmatic
        /// apply or restore makes the next manual edit start a fresh entry.
        /// </summary>
        public PixyActivity.Entry EditEntry;
        public DateTime EditAtUtc;
        public DispatcherTimer Watch;
        /// <summary>
        /// Newest checkpoint last; ApplyNow caps the list at 32 and RestoreAsync pops from the end.
        /// Each checkpoint carries the document key that was active when it was taken.
        /// </summary>
        public readonly List<(string DocumentKey, SettingsCheckpoint Checkpoint)> History = new();
    }

    /// <summary>
    /// An accepted set of values in the order they will be applied, timestamped for
    /// ProposalLifetime.
    /// </summary>
    sealed class Proposal
    {
        public string ToolId;
        public List<KeyValuePair<string, string>> Values;
        public DateTime CreatedUtc;
    }

    /// <summary>
    /// Returns silently for a null window or for a tool id that ToolSchemas does not know.
    /// Everything after that is wrapped so a failure never escapes to the window.
    /// </summary>
    public static void Attach(Window window, string toolId, Action<ToolBinder> bind)
    {
        // The id is normalised first, so the lookups and every later Find use the schema's form.
        toolId = ToolSchemas.IdOf(toolId);
        if (window == null || string.IsNullOrWhiteSpace(toolId) || !ToolSchemas.All.ContainsKey(toolId)) return;
        TortabexPageHost.Request(window, toolId);
        try
        {
            var binder = new ToolBinder();
            // The caller's callback fills the binder's Map before any settings are read.
            bind?.Invoke(binder);
            // The BIM output toggle is handled through the window chrome checkbox. A set counts
            // only when both the checkbox and ZalnoNiaState end up at the requested value.
            if (ToolSchemas.SupportsBim(toolId)) binder.Custom("BimOutput", () =>
            {
                // The getter reports "true" only when the checkbox is explicitly checked; an
                // unchecked, indeterminate or missing box reads "false".
                var checkbox = TortabexWindowChrome.BimOutputToggle(window);
                return checkbox?.IsChecked == true ? "true" : "false";
            }, value =>
            {
                // The setter refuses, returning false, when the window is hidden, the box is
                // missing, disabled or not visible, the active document is a family, or the value
                // is not a boolean.
                var checkbox = TortabexWindowChrome.BimOutputToggle(window);
                if (checkbox == null || !window.IsVisible || !checkbox.IsEnabled || checkbox.Visibility != Visibility.Visible
                    || ZalnoNiaState.ActiveDocumentIsFamily || !bool.TryParse(value, out var requested)) return false;
                checkbox.SetCurrentValue(ToggleButton.IsCheckedProperty, requested);
                return checkbox.IsChecked == requested && ZalnoNiaState.Enabled == requested;
            }, () =>
            {
                // The active delegate mirrors the setter's checkbox preconditions without the
                // window-visibility test, so a hidden window can still report the setting as
                // active.
                var checkbox = TortabexWindowChrome.BimOutputToggle(window);
                return checkbox != null && checkbox.IsEnabled && checkbox.Visibility == Visibility.Visible && !ZalnoNiaState.ActiveDocumentIsFamily;
            }, null);
            // OpenedUtc is stamped now, not at load time, and decides which entry Find returns
            // when one tool has several windows.
            var entry = new OpenTool
            {
                ToolId = toolId,
                Window = window,
                Binder = binder,
                OpenedUtc = DateTime.UtcNow
            };
            // Runs once per entry. The early return covers a Loaded event that fires again, which
            // would otherwise add a second timer.
            void EnsureOpen()
            {
                lock (Gate)
                {
                    if (Open.Any(o => o == entry)) return;
                    Open.RemoveAll(o => o.Window == window);
                    Open.Add(entry);
                }
                // Runs after the entry is in Open, so ApplyNow's Open.Contains check lets a
                // pending apply record undo history.
                ApplyPending(entry);
                // Deferred to ContextIdle so the first snapshot sees settled control values. Until
                // it runs, Seen is null and the watcher's NoteChanges calls do nothing.
                window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => Journal(() => Snapshot(entry))));
                entry.Watch = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromSeconds(3) };
                entry.Watch.Tick += (_, _) => Journal(() => NoteChanges(entry));
                entry.Watch.Start();
            }
            // A window that has already loaded is registered at once; otherwise registration waits
            // for Loaded.
            if (window.IsLoaded) EnsureOpen(); else window.Loaded += (_, _) => EnsureOpen();
            // A failure to add the presets button is ignored, so it never stops registration.
            try { ToolPresets.AttachButton(window, toolId); }
            catch { }
            // Becoming visible again triggers a check, so edits made while hidden are journaled
            // promptly.
            window.IsVisibleChanged += (_, _) => { if (window.IsVisible) Journal(() => NoteChanges(entry)); };
            // On close, the last edits are journaled before the timer stops and the entry is
            // removed. The entry's undo history goes with it.
            window.Closed += (_, _) =>
            {
                Journal(() => NoteChanges(entry));
                entry.Watch?.Stop();
                lock (Gate) Open.RemoveAll(o => o.Window == window);
            };
        }
        catch (Exception) { /* attach must never take a settings window down */ }
    }

    /// <summary>
    /// Case-insensitive match on tool id; among several windows of one tool, the most recently
    /// opened wins.
    /// </summary>
    static OpenTool Find(string toolId)
    {
        lock (Gate) return Open.Where(o => string.Equals(o.ToolId, toolId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(o => o.OpenedUtc).FirstOrDefault();
    }

    /// <summary>
    /// Runs the work inline when already on the window's thread, and otherwise marshals it through
    /// the window's Dispatcher. The work always runs on that thread.
    /// </summary>
    static Task<T> OnWindow<T>(OpenTool tool, Func<T> work)
    {
        var d = tool.Window.Dispatcher;
        return d.CheckAccess() ? Task.FromResult(work()) : d.InvokeAsync(work).Task;
    }

    /// <summary>
    /// Returns null when no window of the tool is open, or when the dispatcher cancels the queued
    /// work.
    /// </summary>
    internal static async Task<T> OnOpenTool<T>(string toolId, Func<ToolBinder, Window, T> work) where T : class
    {
        try
        {
            var open = Find(toolId);
            return open == null ? null : await OnWindow(open, () => work(open.Binder, open.Window));
        }
        catch (TaskCanceledException) { return null; }
    }

    /// <summary>
    /// Null for an unknown tool or a closed window. Settings that are unbound, inactive, empty or
    /// throwing are left out. Numbers are re-emitted in invariant form; for example "2,5" under a
    /// comma-decimal culture becomes "2.5" through TryNumber and Format.
    /// </summary>
    internal static async Task<Dictionary<string, string>> CurrentValuesAsync(string toolId)
    {
        if (!ToolSchemas.All.TryGetValue(toolId ?? "", out var schema)) return null;
        return await OnOpenTool(toolId, (binder, w) =>
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in schema.Settings)
            {
                if (!binder.Map.TryGetValue(def.Key, out var b)) continue;
                try
                {
                    if (!(b.Active?.Invoke() ?? true)) continue;
                    var v = (b.Get?.Invoke() ?? "").Trim();
                    if (def.Kind == SettingKind.Number || def.Kind == SettingKind.Integer)
                        if (TryNumber(v, out var n)) v = Format(n);
                    if (v.Length > 0) values[def.Key] = v;
                }
                catch { }
            }
            return values;
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Text settings are always left out, and the list form also drops BimOutput. Toggle values are
    /// lower-cased so Describe turns "True" into "yes", and max counts lines after filtering.
    /// </summary>
    internal static async Task<string> CurrentSummaryAsync(string toolId, int max = 10, bool asList = false)
    {
        if (!ToolSchemas.All.TryGetValue(toolId ?? "", out var schema)) return "";
        var values = await CurrentValuesAsync(toolId).ConfigureAwait(true);
        if (values == null || values.Count == 0) return "";
        var lines = schema.Settings.Where(d => values.ContainsKey(d.Key) && d.Kind != SettingKind.Text && (!asList || d.Key != "BimOutput"))
            .Select(d => Describe(d, null, d.Kind == SettingKind.Toggle ? values[d.Key].ToLowerInvariant() : values[d.Key])).Take(max).ToList();
        // The list form rewrites the first colon: "Cell size: 2 m" becomes "- Cell size ⇒ 2 m". A
        // line with no colon, or with a colon first, just gets the dash.
        return asList ? string.Join("\n", lines.Select(line =>
        {
            var i = line.IndexOf(':');
            return i <= 0 ? "- " + line : "- " + line.Substring(0, i) + " ⇒" + line.Substring(i + 1);
        })) : string.Join(", ", lines);
    }

    /// <summary>
    /// Matches by reference to the exact window, not by tool id.
    /// </summary>
    internal static ToolBinder BinderOf(Window window)
    {
        lock (Gate) return Open.FirstOrDefault(o => ReferenceEquals(o.Window, window))?.Binder;
    }
    /// <summary>
    /// Falls back to the id itself for an unknown tool.
    /// </summary>
    internal static string ToolName(string toolId) =>
        ToolSchemas.All.TryGetValue(toolId ?? "", out var schema) ? schema.ToolName : toolId;
    /// <summary>The pattern tool's schema id, as ToolSchemas.All keys it.</summary>
    internal static string Current_Tool => PatternToolSettings.Schema.ToolId;

    /// <summary>The Voronoi pattern type's name; its text is not in the repository, so it is its own name as an opaque token.</summary>
    internal static string T_Note => nameof(T_Note);

    /// <summary>The note a proposal carries when the tool already shows every value asked for.</summary>
    internal const string NothingNew = "Nothing to change; the tool already shows those settings.";

    /// <summary>
    /// Newest first. Distinct keeps the first occurrence, so each tool id appears once, at its
    /// newest window's position.
    /// </summary>
    public static IReadOnlyList<string> OpenToolIds()
    {
        lock (Gate) return Open.OrderByDescending(o => o.OpenedUtc).Select(o => o.ToolId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// For a closed tool, returns a schema-only view in which each setting has an empty value,
    /// active state and the schema's own choices.
    /// </summary>
    public static async Task<ToolSettingsView> ReadAsync(string toolId, CancellationToken cancel)
    {
        if (!ToolSchemas.All.TryGetValue(toolId ?? "", out var schema)) return null;
        var open = Find(schema.ToolId);
        if (open == null)
            return new ToolSettingsView(schema.ToolId, schema.ToolName, false, "", schema.Settings.Select(s => View(s, null)).ToList(), schema.Notes, null);
        return await OnWindow(open, () =>
        {
            // Re-checked on the dispatcher because another window of the same tool may have opened
            // while the call was queued.
            if (Find(schema.ToolId) != open)
                return new ToolSettingsView(schema.ToolId, schema.ToolName, false, "", Array.Empty<ToolSettingView>(), schema.Notes, null);
            // Pending manual edits are journaled first, so the activity log reflects the values
            // about to be reported.
            Journal(() => NoteChanges(open));
            var context = "";
            try { context = open.Binder.ContextReader?.Invoke() ?? ""; } catch { }
            // Joins the binder's context with a fixed sentence: context "Room A." becomes "Room A.
            // Active document is yes." when ZalnoNiaState.Enabled is true. An empty context yields
            // only the sentence.
            try { context = context.Trim().TrimEnd('.') + (context.Trim().Length > 0 ? ". " : "") + "Active document is " + (ZalnoNiaState.Enabled ? "yes" : "no") + "."; }
            catch { }
            // Only settings the open window actually binds are listed, in schema order.
            var settings = schema.Settings.Where(s => open.Binder.Map.ContainsKey(s.Key)).Select(s => View(s, open.Binder.Map[s.Key])).ToList();
            string blocker = null;
            // A busy runner takes precedence over the runner's own blocker text. If either
            // delegate throws, a fixed not-ready message is used instead.
            try { blocker = open.Binder.Runner?.Busy?.Invoke() == true ? "I'm already busy with another request." : open.Binder.Runner?.Blocker?.Invoke(); }
            catch { blocker = "The tool could not report whether it is ready."; }
            return new ToolSettingsView(schema.ToolId, schema.ToolName, true, context.Trim(), settings, schema.Notes, null)
            { WindowVisible = WindowLaunchState.Presented(open.Window), GenerationBlocker = blocker };
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Each delegate is guarded separately, so a failing getter still leaves active state and
    /// choices intact. Live choices are capped at 60.
    /// </summary>
    static ToolSettingView View(SettingDef def, SettingBinding binding)
    {
        var value = ""; var active = true; var choices = def.Choices;
        if (binding != null)
        {
            try { value = binding.Get?.Invoke() ?? ""; } catch { }
            try { active = binding.Active?.Invoke() ?? true; } catch { }
            try { if (binding.LiveChoices != null) choices = binding.LiveChoices().Take(60).ToList(); } catch { }
        }
        return new ToolSettingView(def.Key, def.Label, def.KindName, value, def.Unit, def.Min, def.Max, choices, def.Meaning, active);
    }

    /// <summary>
    /// Returns a copy of the values, never null, with keys for the other picture type removed.
    /// Filtering happens only for the statistics pattern tool, and only when the request itself
    /// names a picture type; otherwise every pair is copied.
    /// </summary>
    internal static Dictionary<string, string> Applicable(string toolId, IReadOnlyDictionary<string,string> values)
    {
        var values2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (values == null) return values2;
        string pictureMode = null;
        var wantsLab = toolId == "Tortabex.StatisticsPatternTool"
            && values.TryGetValue("Pattern Menu PictureType", out pictureMode)
            && pictureMode != null;
        bool labMode = wantsLab && PatternLabCatalog.IsLab(pictureMode);
        foreach (var kv in values)
        {
            // In lab mode the classic-only keys are dropped; otherwise any key beginning with "Lab
            // " is dropped.
            if (wantsLab && (labMode
                ? PatternClassicOnly.Contains(kv.Key)
                : kv.Key.StartsWith("Lab ", StringComparison.Ordinal))) continue;
            values2[kv.Key] = kv.Value;
        }
        return values2;
    }

    public static async Task<ToolSettingsProposal> ProposeAsync(string toolId, IReadOnlyDictionary<string, string> values, CancellationToken cancel)
    {
        // An unknown tool gets an empty proposal id and a single explanatory problem.
        if (!ToolSchemas.All.TryGetValue(toolId ?? "", out var schema))
            return new("", toolId ?? "", toolId ?? "", false,
                Array.Empty<string>(), new[] { "That tool is not one I have fully adopted for interactive settings." });
        // Keys are mapped to schema keys first, so WithSwitches can find each setting's Needs
        // toggle.
        values = WithSwitches(schema, Canonical(schema, values));
        var open = Find(schema.ToolId);
        // PrepareValues, when bound, runs on the window's thread and may rewrite the values before
        // probing. It also makes the proposal all-or-nothing in ProbeProposal.
        var prepare = open?.Binder.PrepareValues;
        if (prepare != null)
        {
            try
            {
                var raw = values;
                values = await OnWindow(open, () => prepare(raw, cancel)).Unwrap().ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                return new("", schema.ToolId, schema.ToolName, true, Array.Empty<string>(), new[] { "Interactive settings are busy." });
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
            { return new("", schema.ToolId, schema.ToolName, true, Array.Empty<string>(), new[] { ex.Message }); }
        }
        // When the request sets any choice or toggle, settings currently switched off are not
        // rejected, since the same request may switch them on.
        bool changesMode = (values ?? new Dictionary<string, string>()).Keys.Any(k =>
        {
            var kind = schema.Find(k)?.Kind;
            return kind == SettingKind.Choice || kind == SettingKind.Toggle;
        });
        bool prepared = prepare != null;
        var probeValues = values;
        (List<string> Changes, List<string> Problems, List<KeyValuePair<string, string>> Apply) probed;
        // With the tool closed, probing runs against the schema alone; nothing is compared with
        // current values, so every valid value counts as a change.
        if (open != null)
            probed = await OnWindow(open, () => ProbeProposal(schema, open, probeValues, changesMode, prepared)).ConfigureAwait(true);
        else
            probed = ProbeProposal(schema, null, probeValues, changesMode, prepared);
        // When nothing is left to apply, no id is stored, and the problems are returned, or
        // NothingNew when there are none.
        if (probed.Apply.Count == 0)
            return new("", schema.ToolId, schema.ToolName, open != null, Array.Empty<string>(),
                probed.Problems.Count > 0 ? probed.Problems : new List<string> { NothingNew });
        string id = NewId();
        // Expired proposals are pruned under the same lock that stores the new one.
        lock (Gate)
        {
            foreach (var old in Proposals.Where(p => DateTime.UtcNow - p.Value.CreatedUtc > ProposalLifetime).Select(p => p.Key).ToList())
                Proposals.Remove(old);
            Proposals[id] = new Proposal { ToolId = schema.ToolId, Values = probed.Apply, CreatedUtc = DateTime.UtcNow };
        }
        return new(id, schema.ToolId, schema.ToolName, open != null, probed.Changes, probed.Problems);
    }

    /// <summary>
    /// Returns human-readable change descriptions, problems, and the key/value pairs ApplyAsync
    /// will later set. Reads of live controls happen only when open is non-null, and the caller
    /// runs it on that window's dispatcher.
    /// </summary>
    static (List<string> Changes, List<string> Problems, List<KeyValuePair<string, string>> Apply) ProbeProposal(
        ToolSchema schema, OpenTool open, IReadOnlyDictionary<string, string> values, bool changesMode, bool prepared)
    {
        var changes = new List<string>();
        var problems = new List<string>();
        var apply = new List<KeyValuePair<string, string>>();
        var all = prepared ? new List<KeyValuePair<string, string>>() : null;
        // The picture type comes from the request, or else from the open control. Any key that
        // does not fit that type stops the probe with only problems and nothing to apply.
        if (schema.ToolId == "Tortabex.StatisticsPatternTool" && values != null)
        {
            var pictureMode = values.TryGetValue("Pattern Menu PictureType", out var mode) ? mode : null;
            if (pictureMode == null && open != null && open.Binder.Map.TryGetValue("Pattern Menu PictureType", out var modeBinding))
                pictureMode = modeBinding.Get?.Invoke();
            if (pictureMode != null)
            {
                bool labMode = PatternLabCatalog.IsLab(pictureMode);
                foreach (var key in values.Keys)
                    if (labMode ? PatternClassicOnly.Contains(key) : key.StartsWith("Lab ", StringComparison.Ordinal))
                        problems.Add((schema.Find(key)?.Label ?? key) + " does not apply to the chosen picture type.");
                if (problems.Count > 0) return (changes, problems, apply);
            }
        }
        foreach (var pair in values ?? new Dictionary<string, string>())
        {
            var def = schema.Find(pair.Key);
            if (def == null)
            {
                // An unknown key is reported along with the tool's setting labels, so the next
                // request can use a valid name.
                problems.Add($"{schema.ToolName} has no setting \"{pair.Key}\". Its settings are: {schema.LabelList(14)}.");
                continue;
            }
            SettingBinding binding = null;
            // With the tool open, every setting must be bound in that window; with it closed,
            // binding stays null.
            if (open != null && !open.Binder.Map.TryGetValue(def.Key, out binding))
            {
                problems.Add(def.Label + " is not available in the open window.");
                continue;
            }
            var active = true;
            if (binding != null)
            {
                try { active = binding.Active?.Invoke() ?? true; } catch { }
                // An inactive setting is rejected only when the request sets no choice or toggle;
                // otherwise it is probed as usual.
                if (!active && !changesMode)
                {
                    problems.Add(def.Label + " is switched off in the open window.");
                    continue;
                }
            }
            var choices = def.Choices;
            // Live choices from the window replace the schema's fixed list when available.
            try { if (binding?.LiveChoices != null) choices = binding.LiveChoices(); } catch { }
            if (!Normalise(def, pair.Value, choices, open != null, out var value, out var problem))
            {
                problems.Add(problem);
                continue;
            }
            // Normalise can succeed and still leave a note, for example a free choice value
            // accepted while the tool is closed.
            if (problem != null) problems.Add(problem);
            string current = null;
            // The current value is read only from an active binding. An inactive, unbound or
            // throwing control leaves it null, which always counts as a change.
            try { if (active) current = binding?.Get?.Invoke(); } catch { }
            // all is built only for prepared tools and records every normalised value, changed or
            // not.
            all?.Add(new KeyValuePair<string, string>(def.Key, value));
            if (current == null || !SameValue(def, current, value))
            {
                apply.Add(new KeyValuePair<string, string>(def.Key, value));
                changes.Add(Describe(def, current, value));
            }
        }
        // For prepared tools, any real change makes the whole normalised set the apply list, so
        // PrepareValues sees complete input. Any problem empties it. Example: A unchanged and B
        // changed gives [A, B]; adding an invalid C gives [].
        if (all != null && apply.Count != 0)
            apply = problems.Count == 0 ? all : new List<KeyValuePair<string, string>>();
        return (changes, problems, apply);
    }

    /// <summary>
    /// Maps keys to schema keys. For each setting, the first value supplied wins, whether it came
    /// from its own key or from a yes-key below. Keys the schema does not know are kept, so
    /// ProbeProposal can report them.
    /// </summary>
    static IReadOnlyDictionary<string, string> Canonical(ToolSchema schema, IReadOnlyDictionary<string, string> values)
    {
        var canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values ?? new Dictionary<string, string>())
        {
            var def = schema.Find(pair.Key);
            if (def == null && IsYes(pair.Value))
            {
                // An unknown key set to yes may name one choice of a single choice setting.
                var wanted = ToolSchema.Normal(pair.Key);
                // Example: {"X": "yes"}, where exactly one choice setting S lists a choice
                // normalising to X, becomes {S: that choice}. With zero or several such settings,
                // the key passes through unchanged.
                var actions = schema.Settings.Where(s => s.Kind == SettingKind.Choice && s.Choices.Any(c => ToolSchema.Normal(c) == wanted)).ToList();
                if (actions.Count == 1)
                {
                    var choice = actions[0].Choices.First(c => ToolSchema.Normal(c) == wanted);
                    if (canonical.ContainsKey(actions[0].Key)) continue;
                    canonical[actions[0].Key] = choice;
                    continue;
                }
            }
            var key = def?.Key ?? pair.Key;
            if (!canonical.ContainsKey(key)) canonical[key] = pair.Value;
        }
        return canonical;
    }

    /// <summary>
    /// Adds "true" for the toggle a requested setting Needs. Example: {Gap: "5"} where Gap needs
    /// toggle T adds T = "true"; {Gap: "0"} adds nothing. An explicit T in the request is never
    /// overwritten.
    /// </summary>
    static IReadOnlyDictionary<string, string> WithSwitches(ToolSchema schema, IReadOnlyDictionary<string, string> values)
    {
        if (values == null || values.Count == 0) return values;
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values) result[pair.Key] = pair.Value;
        foreach (var pair in values)
        {
            var def = schema.Find(pair.Key);
            if (def?.Needs == null || result.ContainsKey(def.Needs)) continue;
            // Only a Needs target that is itself a toggle is switched on.
            if (schema.Find(def.Needs)?.Kind != SettingKind.Toggle) continue;
            if (MeansNothing(def, pair.Value)) continue;
            result[def.Needs] = "true";
        }
        return result;
    }

    /// <summary>
    /// Decides whether a value would leave its dependent feature off, and so needs no switch.
    /// </summary>
    static bool MeansNothing(SettingDef def, string raw)
    {
        var v = (raw ?? "").Trim();
        switch (def.Kind)
        {
            case SettingKind.Choice:
                return v.Equals("default", StringComparison.OrdinalIgnoreCase);
            case SettingKind.Toggle:
                return !IsYes(v);
            case SettingKind.Number: case SettingKind.Integer:
                // The first number anywhere in the text is used, so "0 mm" means nothing. Text
                // with no number, such as "abc", counts as meaningful and still gets its switch.
                var m = Regex.Match(v, @"[-+]?(?:\d+(?:\.\d+)?|\.\d+)(?:[eE][-+]?\d+)?");
                return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n == 0;
            default:
                return v.Length == 0;
        }
    }

    /// <summary>
    /// Case-insensitive and trimmed. Unlike Normalise, "1" is not counted as yes here.
    /// </summary>
    static bool IsYes(string value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        return v == "true" || v == "an" || v == "ein" || v == "yes";
    }

    public static async Task<ToolSettingsApplyResult> ApplyAsync(string proposalId, CancellationToken cancel)
    {
        Proposal proposal;
        lock (Gate)
        {
            // The id is removed under the lock before any work, so a proposal is applied at most
            // once, even if the apply then fails.
            if (!Proposals.TryGetValue(proposalId ?? "", out proposal) || DateTime.UtcNow - proposal.CreatedUtc > ProposalLifetime)
                return new(false, false, "", Array.Empty<string>(), "That settings proposal expired or was already handled. Ask again and I will show the current controls.");
            Proposals.Remove(proposalId);
        }
        var schema = ToolSchemas.All[proposal.ToolId];
        var tool = Find(schema.ToolId);
        // A closed tool gets the values parked in Pending under a fresh timestamp, and the result
        // is returned with both leading flags set, listing the settings as they will be.
        if (tool == null)
        {
            lock (Gate) Pending[schema.ToolId] = new Proposal { ToolId = schema.ToolId, Values = proposal.Values, CreatedUtc = DateTime.UtcNow };
            return new(true, true, schema.ToolName, proposal.Values.Select(v => Describe(schema.Find(v.Key), null, v.Value)).ToList(), null);
        }
        return await ApplyPrepared(schema, tool, proposal.Values, cancel).ConfigureAwait(true);
    }

    /// <summary>
    /// With no PrepareValues hook, values are applied directly on the window's thread.
    /// </summary>
    static async Task<ToolSettingsApplyResult> ApplyPrepared(ToolSchema schema, OpenTool tool, List<KeyValuePair<string,string>> values, CancellationToken cancel)
    {
        if (tool.Binder.PrepareValues == null)
            return await OnWindow(tool, () => ApplyNow(schema, tool, values)).ConfigureAwait(true);
        return await OnWindow(tool, async () =>
        {
            try
            {
                // The hook re-prepares the stored values at apply time, and ApplyNow then uses its
                // output in the hook's order.
                var prepared = await tool.Binder.PrepareValues(values.ToDictionary(p => p.Key, p => p.Value), cancel);
                cancel.ThrowIfCancellationRequested();
                return ApplyNow(schema, tool, prepared.ToList());
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                return new ToolSettingsApplyResult(false, false, schema.ToolName, Array.Empty<string>(), "Interactive settings are busy.");
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException)
            {
                return new ToolSettingsApplyResult(false, false, schema.ToolName, Array.Empty<string>(), ex.Message);
            }
        }).Unwrap().ConfigureAwait(true);
    }

    /// <summary>
    /// Called from EnsureOpen. Removing the entry under the lock means a parked proposal runs at
    /// most once.
    /// </summary>
    static void ApplyPending(OpenTool tool)
    {
        Proposal pending;
        lock (Gate)
        {
            if (!Pending.TryGetValue(tool.ToolId, out pending)) return;
            Pending.Remove(tool.ToolId);
        }
        // A stale pending proposal is dropped silently.
        if (DateTime.UtcNow - pending.CreatedUtc > ProposalLifetime) return;
        var schema = ToolSchemas.All[tool.ToolId];
        // Deferred to ContextIdle so the controls are ready. The async lambda swallows every
        // exception, and problems surface only as trace warnings.
        _ = tool.Window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(async () =>
        {
            try
            {
                var result = await ApplyPrepared(schema, tool, pending.Values, CancellationToken.None);
                if (!string.IsNullOrEmpty(result.Problem)) Trace.TraceWarning(result.Problem);
            }
            catch (Exception) { }
        }));
    }

    /// <summary>
    /// Bumping the epoch makes any in-flight ApplyNow or RestoreAsync that read the old value skip
    /// its history write.
    /// </summary>
    internal static void ClearHistory()
    {
        lock (Gate)
        {
            _historyEpoch++;
            foreach (var tool in Open) tool.History.Clear();
            _lastChanged = null;
        }
    }

    static int _historyEpoch;
    /// <summary>
    /// Weak, so that a closed window's entry can still be collected. RestoreAsync with a null id
    /// uses it to find the last changed tool.
    /// </summary>
    static WeakReference<OpenTool> _lastChanged;

    internal static async Task<ToolSettingsApplyResult> RestoreAsync(string id, CancellationToken cancel)
    {
        // The epoch is captured before hopping to the dispatcher, so a ClearHistory in between is
        // detected later.
        OpenTool tool = null; int epoch;
        lock (Gate)
        {
            epoch = _historyEpoch;
            if (id == null) _lastChanged?.TryGetTarget(out tool);
            else tool = Find(id);
        }
        if (tool == null) return Fail(id, "There is no opened tool whose settings I remember changing.");
        return await OnWindow(tool, () =>
        {
            cancel.ThrowIfCancellationRequested();
            // The restore goes ahead only if this entry is still the newest window of its tool,
            // the window is visible and not busy, and no lifecycle state blocks launching.
            if (Find(tool.ToolId) != tool)
                return Fail(id, "The tool window changed before restore. Nothing was changed.");
            if (!tool.Window.IsVisible || (tool.Binder.Runner?.Busy?.Invoke() == true)
                || InteractiveToolLifecycle.Read().Any(s => s.BlocksLaunch))
                return Fail(id, "The tool is not in a stable state for restore. Nothing was changed.");
            var schema = ToolSchemas.All[tool.ToolId];
            (string DocumentKey, SettingsCheckpoint Checkpoint) last;
            lock (Gate)
            {
                // History is read under the lock and not popped until the restore succeeds.
                if (epoch != _historyEpoch || !Open.Contains(tool) || tool.History.Count == 0)
                    return Fail(id, "The remembered change was cleared before restore. Nothing was changed.");
                last = tool.History[^1];
            }
            // A checkpoint taken under another active document is never applied to the current
            // one.
            if (last.DocumentKey != InteractiveToolLifecycle.ActiveDocumentKey)
                return Fail(id, "The active document changed before restore. Nothing was changed.");
            var live = HistoryValues(schema, tool);
            // A null target from the checkpoint is reported as the controls no longer matching
            // that change, and nothing is touched.
            var target = last.Checkpoint.RestoreTarget(live);
            if (target == null) return Fail(id, "The observed settings no longer match that action, so I left the tool unchanged.");
            try { RestoreControls(schema, tool, target); }
            catch (Exception ex)
            {
                // After a failed restore, the controls are driven back to the live values read
                // just before. If that also fails, the result says the start state could not be
                // shown.
                try { RestoreControls(schema, tool, live); }
                catch { return Fail(id, "The restore could not prove a stable start state. Nothing confirmed was changed."); }
                return Fail(id, ex.Message);
            }
            // The checkpoint is popped only if the history survived the restore. _lastChanged
            // stays on this tool, so a second restore walks one step further back.
            lock (Gate)
                if (epoch == _historyEpoch)
                {
                    tool.History.RemoveAt(tool.History.Count - 1);
                    _lastChanged = new WeakReference<OpenTool>(tool);
                }
            // Seen is reset to the restored values so the watcher does not later journal the
            // restore as a manual edit.
            Journal(() => { tool.Seen = Values(schema, tool); tool.SeenContext = ContextOf(tool); tool.EditEntry = null; PixyActivity.Record("Settings Changed", "Restored the previous settings of " + schema.ToolName); });
            // Only settings whose target differs ordinally from the pre-restore live value are
            // listed as changes.
            return new ToolSettingsApplyResult(true, false, schema.ToolName,
                target.Where(p => !string.Equals(live.GetValueOrDefault(p.Key), p.Value, StringComparison.Ordinal))
                    .Select(p => Describe(schema.Find(p.Key), null, p.Value)).ToList(), null);
        });
    }

    /// <summary>
    /// Puts the requested id, or empty, in the slot where successful results put the tool name.
    /// </summary>
    static ToolSettingsApplyResult Fail(string id, string why) =>
        new(false, false, id ?? "", Array.Empty<string>(), why);

    /// <summary>
    /// Only active, bound settings, in Shown form, with an ordinal-keyed dictionary. Getter
    /// exceptions are not caught here, so they reach ApplyNow or RestoreAsync.
    /// </summary>
    static Dictionary<string,string> HistoryValues(ToolSchema schema, OpenTool tool)
    {
        var values = new Dictionary<string, string>();
        foreach (var def in schema.Settings)
            if (tool.Binder.Map.TryGetValue(def.Key, out var b) && b.Active())
                values[def.Key] = Shown(def, b.Get());
        return values;
    }

    static void RestoreControls(ToolSchema schema, OpenTool tool, IReadOnlyDictionary<string,string> target)
    {
        // Choices first, then toggles, then the rest, so switches that enable or disable
        // dependants are restored before those dependants.
        var ordered = schema.Settings.Where(d => target.ContainsKey(d.Key)).OrderBy(d => d.Kind == SettingKind.Choice ? 0 : d.Kind == SettingKind.Toggle ? 1 : 2).ToArray();
        // A second pass sets settings that were inactive in the first, because their switch was
        // off, once the switch is back.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var def in ordered)
            {
                var b = tool.Binder.Map[def.Key]; var old = target[def.Key];
                if (!b.Active() || Shown(def, b.Get()) == old) continue;
                // Each target is re-normalised and must survive unchanged, for example not clamped
                // or re-matched to another choice, before Set is tried. Any refusal throws.
                if (Normalise(def, old, b.LiveChoices?.Invoke() ?? def.Choices, true, out var invariant, out _)
                    && SameValue(def, old, invariant) && b.Set(ForControl(def, b, invariant))) continue;
                throw new InvalidOperationException("Undo could not safely restore " + def.Label + ".");
            }
        }
        tool.Binder.AfterApply?.Invoke();
        var observed = HistoryValues(schema, tool);
        // After AfterApply, the active settings must match the target exactly, key for key; an
        // extra, missing or different value throws.
        if (target.Count != observed.Count || target.Any(p => !observed.TryGetValue(p.Key, out var x) || x != p.Value))
            throw new InvalidOperationException("Undo could not yet prove the restored controls on this Revit.");
    }

    /// <summary>
    /// Pending manual edits are journaled first, so they are not credited to this apply.
    /// </summary>
    static ToolSettingsApplyResult ApplyNow(ToolSchema schema, OpenTool tool, List<KeyValuePair<string,string>> values)
    {
        Journal(() => NoteChanges(tool));
        int epoch; string beforeDocument;
        lock (Gate) epoch = _historyEpoch;
        beforeDocument = InteractiveToolLifecycle.ActiveDocumentKey;
        // Before and after snapshots feed the checkpoint that a restore later checks and reverses.
        var before = HistoryValues(schema, tool);
        var result = ApplyValues(schema, tool, values);
        var checkpoint = new SettingsCheckpoint(before, HistoryValues(schema, tool));
        if (checkpoint.Changed)
        {
            // History is written only if no ClearHistory happened and the window is still
            // registered. The oldest of 32 entries is dropped to make room.
            lock (Gate) if (epoch == _historyEpoch && Open.Contains(tool))
            {
                if (tool.History.Count == 32) tool.History.RemoveAt(0);
                tool.History.Add((beforeDocument, checkpoint));
                _lastChanged = new WeakReference<OpenTool>(tool);
            }
        }
        Journal(() =>
        {
            PixyActivity.Record("Settings Changed", schema.ToolName + ": " + (result.Changes.Count > 0
                ? "set " + string.Join(", ", result.Changes) + "." : "no setting changed") + (result.Problem != null ? " " + result.Problem : ""));
            // Seen is refreshed, but only after Snapshot has run, so the watcher does not report
            // this apply as a manual edit.
            if (tool.Seen != null) tool.Seen = Values(schema, tool);
            tool.EditEntry = null;
        });
        return result;
    }

    /// <summary>
    /// Sets each value, then works out from the controls' final state what actually changed and
    /// what failed.
    /// </summary>
    static ToolSettingsApplyResult ApplyValues(ToolSchema schema, OpenTool tool, List<KeyValuePair<string,string>> values)
    {
        var items = values.Select(v => (def: schema.Find(v.Key), value: v.Value)).Where(v => v.def != null).ToList();
        var changes = new List<string>(); var failed = new List<string>();
        var notes = new List<string>();
        var before = ActiveValues(schema, tool);
        // An unbound setting counts as disabled, while an active delegate that throws counts as
        // enabled.
        bool Enabled(SettingDef def)
        {
            if (!tool.Binder.Map.TryGetValue(def.Key, out var binding)) return false;
            try { return binding.Active?.Invoke() ?? true; }
            catch { return true; }
        }
        void ApplyOne(SettingDef def, string value)
        {
            if (!tool.Binder.Map.TryGetValue(def.Key, out var binding)) { failed.Add(def.Label); return; }
            try
            {
                // Uses the pre-apply active value when there is one, so Describe can show old ⇒
                // new.
                var old = before.TryGetValue(def.Key, out var prior) ? prior : binding.Get?.Invoke();
                // Set returning false counts as a failure; values go through ForControl for
                // culture-text controls.
                if (!binding.Set(ForControl(def, binding, value))) failed.Add(def.Label);
                else
                {
                    var newShown = Shown(def, old);
                    if (!SameValue(def, newShown, value)) changes.Add(Describe(def, newShown, value));
                }
            }
            catch (Exception ex) { failed.Add(def.Label); ChatDiagnostics.Current?.RecordFailure("Interactive set " + def.Key, ex); }
        }
        // Dependencies first, so a child disabled by a checkbox sees the persisted checkbox.
        var deferred = new List<(SettingDef def, string value)>();
        // Choices before toggles; a setting inactive at that point is deferred until after all the
        // others in this group have been set.
        foreach (var item in items.Where(i => i.def.Kind == SettingKind.Choice || i.def.Kind == SettingKind.Toggle).OrderBy(i => i.def.Kind == SettingKind.Choice ? 0 : 1))
        {
            if (Enabled(item.def)) ApplyOne(item.def, item.value);
            else deferred.Add(item);
        }
        foreach (var item in deferred) ApplyOne(item.def, item.value);
        foreach (var item in items.Where(i => i.def.Kind != SettingKind.Choice && i.def.Kind != SettingKind.Toggle))
        {
            // A number or text setting disabled after the switches are set is noted rather than
            // failed, and is left unset.
            if (tool.Binder.Map.ContainsKey(item.def.Key) && !Enabled(item.def)) notes.Add(item.def.Label);   // turned off by that tool for the value asked for: not a failure
            else ApplyOne(item.def, item.value);
        }
        try { tool.Binder.AfterApply?.Invoke(); } catch { }
        // Derive what applied from the settled state, not the clicked label.
        changes.Clear();
        foreach (var item in items)
        {
            if (notes.Contains(item.def.Label)) continue;
            try
            {
                // A setting whose control does not now read the requested value counts as failed,
                // even if Set returned true.
                if (!tool.Binder.Map.TryGetValue(item.def.Key, out var binding) || !SameValue(item.def, binding.Get?.Invoke(), item.value))
                    { if (!failed.Contains(item.def.Label)) failed.Add(item.def.Label); continue; }
                if (failed.Contains(item.def.Label)) continue;   // already counted
                var old = before.TryGetValue(item.def.Key, out var prior) ? prior : null;
                // No change is reported when the setting was active before and its value is
                // unchanged.
                if (old != null && SameValue(item.def, old, binding.Get?.Invoke())) continue;
                changes.Add(Describe(item.def, Shown(item.def, old), Shown(item.def, binding.Get?.Invoke())));
            }
            catch { if (!failed.Contains(item.def.Label)) failed.Add(item.def.Label); }
        }
        // Also report settings that changed without being asked for.
        var afterNow = ActiveValues(schema, tool);
        var handled = new HashSet<string>(items.Select(i => i.def.Key), StringComparer.OrdinalIgnoreCase);
        // Settings not in the request but changed by it, such as dependants reset by a switch, are
        // reported with an "also switched" prefix.
        foreach (var def in schema.Settings)
            if (!handled.Contains(def.Key) && before.TryGetValue(def.Key, out var o)
                && afterNow.TryGetValue(def.Key, out var n) && !SameValue(def, Shown(def, o), Shown(def, n)))
                changes.Add("also switched " + Describe(def, Shown(def, o), Shown(def, n)));
        var notices = new List<string>();
        if (failed.Count > 0) notices.Add("Could not set: " + string.Join(", ", failed) + ".");
        if (notes.Count > 0) notices.Add("Nothing needs setting for: " + string.Join(", ", notes) + ".");
        var problem = notices.Count == 0 ? null : string.Join(" ", notices);
        // Success means something changed, or every item already held its value with nothing
        // failed or noted; an empty item list is not a success.
        return new ToolSettingsApplyResult(changes.Count > 0 || (failed.Count == 0 && notes.Count == 0 && items.Count > 0), false, schema.ToolName, changes, problem);
    }

    /// <summary>Best-effort journal write: recording what was done must never be what fails a finished change.</summary>
    static void Journal(Action action) { try { action(); } catch (Exception) { } }

    /// <summary>
    /// Copies the list under the lock, then journals each tool on its own dispatcher, one after
    /// another.
    /// </summary>
    public static async Task NoteOpenToolsAsync()
    {
        List<OpenTool> snapshot;
        lock (Gate) snapshot = Open.ToList();
        foreach (var tool in snapshot)
            await OnWindow(tool, () => { Journal(() => NoteChanges(tool)); return true; }).ConfigureAwait(false);
    }

    /// <summary>
    /// Every bound setting, including text and inactive ones, trimmed. This is the shape Seen uses
    /// for change journaling.
    /// </summary>
    static Dictionary<string,string> Values(ToolSchema schema, OpenTool tool)
    {
        var dict = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in schema.Settings)
            if (tool.Binder.Map.TryGetValue(def.Key, out var b))
                try { dict[def.Key] = (b.Get?.Invoke() ?? "").Trim(); } catch { }
        return dict;
    }

    /// <summary>
    /// Like Values, but without text settings and inactive settings; this is the basis for
    /// ApplyValues' before/after comparison.
    /// </summary>
    static Dictionary<string,string> ActiveValues(ToolSchema schema, OpenTool tool)
    {
        var dict = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in schema.Settings)
        {
            if (def.Kind == SettingKind.Text) continue;
            if (!tool.Binder.Map.TryGetValue(def.Key, out var b)) continue;
            try
            {
                if (!(b.Active?.Invoke() ?? true)) continue;
                dict[def.Key] = (b.Get?.Invoke() ?? "").Trim();
            }
            catch { }
        }
        return dict;
    }

    /// <summary>A checkbox reads back as lower-case "true"/"false"; numbers are shown in invariant form.</summary>
    static string Shown(SettingDef def, string raw) =>
        def.Kind == SettingKind.Toggle ? (raw ?? "").Trim().ToLowerInvariant() : (def.Kind == SettingKind.Number || def.Kind == SettingKind.Integer ? (TryNumber(raw, out var n) ? Format(n) : raw) : raw);

    /// <summary>
    /// A missing or throwing reader gives an empty context.
    /// </summary>
    static string ContextOf(OpenTool tool)
    {
        try { return (tool.Binder.ContextReader?.Invoke() ?? "").Trim(); }
        catch { return ""; }
    }

    static bool IsActive(OpenTool tool, string key)
    {
        // Only an explicit false from the active delegate makes a setting inactive; an unbound key
        // or a throwing delegate counts as active.
        try { return !tool.Binder.Map.TryGetValue(key, out var b) || b.Active?.Invoke() != false; }
        catch { return true; }
    }

    /// <summary>First observation of an open tool: remember what its settings are.</summary>
    static void Snapshot(OpenTool tool)
    {
        var schema = ToolSchemas.All[tool.ToolId];
        tool.Seen = Values(schema, tool);
        tool.SeenContext = ContextOf(tool);
        tool.EditEntry = null;
        // The first activity entry lists only active settings, even though Seen holds every bound
        // one.
        var bits = schema.Settings.Where(d => tool.Seen.ContainsKey(d.Key) && IsActive(tool, d.Key)).Select(d => Describe(d, null, tool.Seen[d.Key]));
        PixyActivity.Record("Settings Changed", schema.ToolName + ": " + string.Join(", ", bits) + "." + (tool.SeenContext.Length > 0 ? " " + tool.SeenContext : ""));
    }

    static void NoteChanges(OpenTool tool)
    {
        if (tool.Seen == null) return;
        var schema = ToolSchemas.All[tool.ToolId];
        var context = ContextOf(tool);
        // A context change is recorded as its own entry, and empty contexts are not announced.
        if (context.Length > 0 && context != tool.SeenContext)
            PixyActivity.Record("Tool Context Changed", schema.ToolName + ": " + context);
        tool.SeenContext = context;
        var now = Values(schema, tool);
        // Nothing is recorded when the values match Seen exactly.
        if (now.Count == tool.Seen.Count && now.All(p => tool.Seen.TryGetValue(p.Key, out var o) && o == p.Value)) return;
        // Fold changes made in quick succession into one entry of the first and last
        // values, instead of a line per click.
        bool run = tool.EditEntry != null && DateTime.UtcNow - tool.EditAtUtc < EditRun;
        // Inside a run, changes are measured from the run's starting values, so one entry shows
        // first ⇒ last.
        var from = run ? tool.EditBase : tool.Seen;
        var changed = schema.Settings.Where(d => now.ContainsKey(d.Key) && from.ContainsKey(d.Key) && !string.Equals(now[d.Key], from[d.Key], StringComparison.Ordinal)).Select(d => Describe(d, from[d.Key], now[d.Key])).ToList();
        // Example: Gap moved 5 ⇒ 6 ⇒ 5 within a run leaves no difference from the run base, so the
        // entry is rewritten to say the values are back.
        string text = changed.Count > 0 ? "Changed " + schema.ToolName + ": " + string.Join(", ", changed) + "." : "Changed " + schema.ToolName + " back to its earlier values.";
        if (run) PixyActivity.Update(tool.EditEntry, text);
        else { tool.EditBase = tool.Seen; tool.EditEntry = PixyActivity.Record("Settings Changed", text); }
        tool.EditAtUtc = DateTime.UtcNow;
        tool.Seen = now;
    }

    /// <summary>Make a model-supplied value admissible for Revit.</summary>
    static bool Normalise(SettingDef def, string raw, IReadOnlyList<string> choices, bool toolOpen, out string value, out string problem)
    {
        value = null; problem = null;
        var text = (raw ?? "").Trim();
        // Toggles, numbers and choices are normalised to an invariant form; all other kinds are
        // treated as text.
        switch (def.Kind)
        {
            case SettingKind.Toggle:
                switch (text.ToLowerInvariant())
                {
                    // Toggle words are matched case-insensitively and "1"/"0" are accepted;
                    // anything else fails with a true/false note.
                    case "true": case "an": case "ein": case "yes": case "1": value = "true"; return true;
                    case "false": case "aus": case "ohne": case "no": case "0": value = "false"; return true;
                }
                problem = def.Label + " needs true/false."; return false;
            case SettingKind.Number: case SettingKind.Integer:
                // A number may carry a trailing unit. "12 mm" is accepted for a metre setting and
                // "3 in" or "%" for a setting whose unit starts with ft; millimetres and inches are
                // converted to the setting's unit.
                var numberMatch = Regex.Match(text, @"^([-+]?(?:\d+(?:\.\d+)?|\.\d+)(?:[eE][-+]?\d+)?)(.*)$");
                if (numberMatch.Success)
                {
                    // Trailing dots are ignored, so "12 mm." counts as "12 mm".
                    var remainder = numberMatch.Groups[2].Value.Trim().TrimEnd('.').ToLowerInvariant();
                    var unit = (def.Unit ?? "").Trim().ToLowerInvariant();
                    bool unitMatch = remainder.Length == 0
                        || remainder == unit
                        || ((remainder == "in" || remainder == "%" || remainder == "ft" || remainder == "feet" || remainder == "inch")
                            && unit.StartsWith("ft"))
                        || (remainder == "%" && unit.Contains('%'))
                        || (unit == "m"
                            && (remainder == "mm" || remainder == "millimetres"));
                    if (unitMatch)
                    {
                        text = numberMatch.Groups[1].Value;
                        // Example: unit "m" with "12 mm" gives 0.012; unit "ft" with "3 in" gives
                        // 0.25. "12 cm" does not match the unit, so the text stays whole and fails
                        // the number parse.
                        double scale = unit == "m" && (remainder == "mm" || remainder == "millimetres") ? 0.001
                            : unit.StartsWith("ft") && (remainder == "in" || remainder == "inch") ? 1.0 / 12 : 1;
                        if (scale != 1 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var given))
                            text = (given * scale).ToString("R", CultureInfo.InvariantCulture);
                    }
                }
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || double.IsNaN(n) || double.IsInfinity(n))
                { problem = def.Label + " needs a number" + (def.Unit != null ? " in " + def.Unit : "") + "."; return false; }
                // Integers round half to even under Math.Round's default, so 2.5 becomes 2.
                if (def.Kind == SettingKind.Integer) n = Math.Round(n);
                var clamped = Math.Max(def.Min ?? double.MinValue, Math.Min(def.Max ?? double.MaxValue, n));
                // Out-of-range values are rejected rather than clamped; the tolerance only absorbs
                // rounding. Example: Min 0, Max 10 and "12" gives "Label 12 is outside 0 to 10". A
                // missing bound is shown as the value itself.
                if (Math.Abs(clamped - n) > 1e-6 * Math.Max(1, Math.Abs(n)))
                {
                    var unitText = def.Unit != null ? " " + def.Unit : "";
                    problem = $"{def.Label} {Format(n)}{unitText} is outside {Format(def.Min ?? clamped)} to {Format(def.Max ?? clamped)}{unitText}, so I left {def.Label} unchanged.";
                    return false;
                }
                // Stored in invariant form with at most six decimals: 0.1234567 becomes
                // "0.123457".
                value = Format(clamped); return true;
            case SettingKind.Choice:
                var choiceList = choices ?? Array.Empty<string>();
                var matched = choiceList.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                if (matched == null)
                {
                    // Failing an exact match, a choice is accepted only when it is the single one
                    // containing the text, or contained in the text and at least three characters
                    // long. Two candidates give no match.
                    var oneMatch = choiceList.Where(c => c.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || (text.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0 && c.Length >= 3)).ToList();
                    if (oneMatch.Count == 1) matched = oneMatch[0];
                }
                // With no known choices and the tool closed, any non-empty text of up to 120
                // characters is accepted, along with a note of what it will be.
                if (matched == null && choiceList.Count == 0 && !toolOpen && text.Length > 0 && text.Length <= 120)
                {
                    value = text; problem = def.Label + " will be \"" + text + "\"."; return true;
                }
                if (matched == null)
                { problem = choiceList.Count == 0 ? def.Label + " needs a value." : def.Label + " needs one of: " + string.Join(", ", choiceList.Take(25)) + "."; return false; }
                value = matched; return true;
            default:
                // ExactText settings keep the raw, untrimmed text, which is also what the length
                // limit measures.
                if (def.ExactText) text = raw ?? "";
                if (text.Length > def.TextLimit) { problem = def.Label + " text is too long for one setting line."; return false; }
                value = text; return true;
        }
    }

    static bool SameValue(SettingDef def, string current, string proposed)
    {
        // Numbers compare within 1e-9. The current value may be in either culture, but the
        // proposed one must be invariant; an unparsable current value is never equal.
        if (def.Kind == SettingKind.Number || def.Kind == SettingKind.Integer)
            return TryNumber(current, out var a) && double.TryParse(proposed, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                && Math.Abs(a - n) < 1e-9;
        // Non-exact text ignores case and trims only the current value.
        return def.ExactText
            ? string.Equals(current ?? "", proposed ?? "", StringComparison.Ordinal)
            : string.Equals((current ?? "").Trim(), proposed, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An invariant number is written in the current culture for controls that parse culture text.</summary>
    static string ForControl(SettingDef def, SettingBinding binding, string invariantValue)
    {
        // Only culture-text bindings of numeric settings are converted. Example: "2.5" becomes
        // "2,5" under a comma-decimal culture.
        if (!binding.CultureText || (def.Kind != SettingKind.Number && def.Kind != SettingKind.Integer)
            || !double.TryParse(invariantValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return invariantValue;
        return value.ToString("0.######", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Current culture is tried first. NumberStyles.Float allows no group separators, so under a
    /// comma-decimal culture "1.5" fails there and then parses invariantly as 1.5.
    /// </summary>
    internal static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// At most six decimals, with no trailing zeros: 2.0 gives "2" and 1/3 gives "0.333333".
    /// </summary>
    internal static string Format(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    static string Describe(SettingDef def, string old, string value)
    {
        // Units are shown only for number and integer settings. A toggle reads "yes" only for
        // exactly "true"; any other value reads "no".
        string unit = def.Unit != null && (def.Kind == SettingKind.Number || def.Kind == SettingKind.Integer) ? " " + def.Unit : "";
        string newWord = def.Kind == SettingKind.Toggle ? (value == "true" ? "yes" : "no") : value + unit;
        // Without an old value there is no arrow; otherwise the result is "Gap: 5 mm ⇒ 6 mm".
        if (string.IsNullOrEmpty(old)) return def.Label + ": " + newWord;
        string oldWord = def.Kind == SettingKind.Toggle ? (old == "true" ? "yes" : "no") : old + unit;
        return def.Label + ": " + oldWord + " ⇒ " + newWord;
    }

    static string NewId()
    {
        // Six random bytes become twelve lower-case hex characters after the "tool_" prefix.
        var bytes = new byte[6]; RandomNumberGenerator.Fill(bytes);
        return "tool_" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
}
