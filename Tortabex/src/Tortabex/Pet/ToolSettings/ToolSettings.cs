using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Visibility = System.Windows.Visibility;
using static Tortabex.Pet.ToolSettings.BvaTokens;

namespace Tortabex.Pet.ToolSettings
{
    internal static class BenderToolSettings
    {
        public const string ToolId = "geometry-bender";
        public static readonly ToolSchema Schema = new ToolSchema(ToolId, "Geometry Bender",
        "Need in place of Get <tool>: geometry-bender.bend.elements and .mode. Flatten is a separate one-shot action. Not Smart Face Edit; not DM Resolve.",
        SettingDef.Choice(BvaBbT, BvaBbS, BvaBqT, new[] { BvaBAx, BvaBAw }),
        // Label-aware names; the aliases stay accepted when they are not
        // ambiguous with another setting.
        SettingDef.Toggle(BvaBAi, BvaBAm, BvaBqX),
        SettingDef.Toggle(BvaBAD, BvaBAj, BvaBqY),
        SettingDef.Toggle(BvaBAh, BvaBAg, BvaBqZ),
        SettingDef.Choice(BvaBnp, BvaBAE, BvaBra, new[] { BvaBBa, BvaBno, BvaBBb, BvaBAG }),
        SettingDef.Toggle(BvaBAY, BvaBAZ, BvaBrb),
        SettingDef.Toggle(BvaBjw, BvaBAL, BvaBrc));
    }

    // ============================================================ DESCRIPTORS =========

    internal enum SettingKind { Number, Integer, Toggle, Choice, Text }

    /// <summary>
    /// One setting's self-description — the SINGLE source for name, kind, valid
    /// values, range and unit. Every consumer reads this instead of keeping its own
    /// literal list: the model-facing rules ("valid values: off, snap, sculpt"), the
    /// "Get &lt;tool&gt;" payload, and the settings check.
    /// </summary>
    internal sealed class SettingDef
    {
        public string Key { get; }
        public string Label { get; }            // the UI name the human sees
        public SettingKind Kind { get; }
        // What the value DOES for the user, in their words — the model needs
        // "off / on" and a range, and the human gets the same sentence as a hint.
        public string Meaning { get; }

        /// <summary>
        /// 200 is the default length limit, used unless Text is given another limit.
        /// </summary>
        public int TextLimit { get; private set; } = 200;
        public bool ExactText { get; private set; }
        public string Unit { get; private set; }
        public double? Min { get; private set; }
        public double? Max { get; private set; }
        public IReadOnlyList<string> Choices { get; private set; } = Array.Empty<string>();
        public string Needs { get; private set; }          // switch that gates it

        SettingDef(string key, string label, SettingKind kind, string meaning)
        {
            Key = key; Label = label; Kind = kind;
            // Meaning and Notes are never left null, so consumers can format them without
            // checking.
            Meaning = meaning ?? Verbatim.TextNeeded;
        }

        /// <summary>
        /// Returns this so it can be chained onto a factory call; calling it a second time replaces
        /// the gating key.
        /// </summary>
        public SettingDef Under(string switchKey) { Needs = switchKey; return this; }

        public static SettingDef Number(string key, string label, string unit,
            double min, double max, string meaning)
            { return new SettingDef(key, label, SettingKind.Number, meaning) { Unit = unit, Min = min, Max = max }; }

        public static SettingDef Integer(string key, string label, string unit,
            int min, int max, string meaning)
            { return new SettingDef(key, label, SettingKind.Integer, meaning) { Unit = unit, Min = min, Max = max }; }

        public static SettingDef Toggle(string key, string label, string meaning)
            { return new SettingDef(key, label, SettingKind.Toggle, meaning); }

        public static SettingDef Choice(string key, string label, string meaning,
            params string[] choices)
            { return new SettingDef(key, label, SettingKind.Choice, meaning) { Choices = choices ?? Array.Empty<string>() }; }

        public static SettingDef Text(string key, string label, string meaning, int limit = 200, bool exact = false)
            { return new SettingDef(key, label, SettingKind.Text, meaning) { TextLimit = limit, ExactText = exact }; }

        /// <summary>Whether an explorer may vary it: every kind but free text.</summary>
        public bool Explorable => Kind != SettingKind.Text;

        // The one UI kind name the model sees, never the .NET enum.
        public string KindName { get { return Kind.ToString().ToLowerInvariant(); } }
    }

    /// <summary>One tool's ordered settings, addressable by key OR by label.</summary>
    internal sealed class ToolSchema
    {
        public string ToolId { get; }
        public string ToolName { get; }
        public string Notes { get; }                       // dangers the payload carries
        public IReadOnlyList<SettingDef> Settings { get; }

        public ToolSchema(string title, string subtitle, string sectionLabel,
            params SettingDef[] settings)
        {
            ToolId = title;
            ToolName = subtitle;
            Notes = sectionLabel ?? Verbatim.TextNeeded;
            // A null settings array becomes empty, so Find and LabelList always have a list to
            // search.
            Settings = settings ?? Array.Empty<SettingDef>();
        }

        // A model learns a setting's name from the payload's own label beside it,
        // so writing that name back (the pilot wrote "Edge confine") must match
        // like the key. NORMALIZED MATCH ONLY; ambiguous -> not found,
        // and the caller refuses rather than guessing.
        public SettingDef Find(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) { return null; }
            // An exact key match, ignoring case, always wins before any normalized comparison, so
            // a key is never lost to a label that normalizes to the same text.
            SettingDef byKey = Settings.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
            if (byKey != null) { return byKey; }
            string wanted = Normal(key);
            // A name made only of punctuation or spaces normalizes to empty and would otherwise
            // match every setting whose normalized key or label is empty.
            if (wanted.Length == 0) { return null; }
            // Normalized keys are tried before labels; a single normalized-key hit is returned
            // even when some label also normalizes to the same text.
            List<SettingDef> byRule = Settings.Where(s => Normal(s.Key) == wanted).ToList();
            if (byRule.Count == 1) { return byRule[0]; }
            List<SettingDef> byLabel = Settings.Where(s => Normal(s.Label) == wanted).ToList();
            // Two or more settings matching the same normalized label give null rather than the
            // first one, so the caller refuses instead of writing the wrong setting.
            return byLabel.Count == 1 ? byLabel[0] : null;
        }

        internal static string Normal(string name)
        {
            // After the regex step, only letters and digits survive, lowercased with the invariant
            // culture, so "Edge confine", "edge-confine" and "EdgeConfine" all compare as
            // "edgeconfine".
            return new string(Regex.Replace(name ?? Verbatim.TextNeeded, Verbatim.TextNeeded, Verbatim.TextNeeded)
                .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        // The "not found" answer names what IS there — say the name the payload
        // shows, not the .NET key.
        public string LabelList(int max = 14)
        {
            // Labels that differ only by case are listed once; at most max labels are shown, and
            // the trailing marker is added only when the schema holds more settings than max.
            return string.Join(BvaBbf, Settings.Select(s => s.Label)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(max))
                + (Settings.Count > max ? BvaBbu : Verbatim.TextNeeded);
        }
    }

    /// <summary>
    /// How ONE setting's control is read and written across the four mechanisms —
    /// WPF textbox/slider/number, WPF combo, WPF toggle, Revit parameter — and by
    /// whom (a person typing, or the model through the runner). The control stays
    /// in XAML; this is what connects it to a <see cref="SettingDef"/> key and its
    /// legal value space, so a new control is one registration, not another arm.
    /// </summary>
    internal sealed class SettingBinding
    {
        public Func<string> Get;                 // canonical value, or null when unreadable
        public Func<string, bool> Set;           // false when the control refused the value
        public Func<bool> Active = () => true;   // false = currently hidden/disabled
        /// <summary>Whether the control is shown: the same reading as <see cref="Active"/>.</summary>
        public Func<bool> Visible { get => Active; set => Active = value; }
        public Func<IReadOnlyList<string>> LiveChoices;   // null -> schema's fixed set
        public bool CultureText;                 // convert with the invariant culture
    }

    /// <summary>
    /// The generate/run seam of a tool page: its button, what blocks it, how it runs,
    /// whether it is busy, and the message it reports when done.
    /// </summary>
    internal sealed class ToolRunBinding
    {
        public string Button;
        public Func<UIApplication, string> ApprovalInputs;
        public Action<string> OnRejected;
        public Func<string> Blocker;             // null = ready, else why not
        public Action Run;
        public Func<bool> Busy;
        public Func<string> Outcome;             // honest completion message
        public bool ModifiesModel = true;
        public Func<Task<string>> Play;          // the tool's own live preview, null = none

        /// <summary>Starts the tool's live preview; null when the tool has none.</summary>
        public Task<string> PlayAsync() => Play?.Invoke();
    }

    /// <summary>
    /// Builds a tool page's <see cref="SettingBinding"/> map and runner wiring
    /// fluently, one registration per control.
    ///
    /// Each registration reads and writes only its own control. Whether the control
    /// is enabled and shown gates both the read and the write through
    /// SettingBinding.Active.
    /// </summary>
    internal sealed class ToolBinder
    {
        internal readonly Dictionary<string, SettingBinding> Map = new Dictionary<string, SettingBinding>(StringComparer.OrdinalIgnoreCase);
        internal Func<IReadOnlyDictionary<string, string>, CancellationToken, Task<IReadOnlyDictionary<string, string>>> PrepareValues;
        internal Func<string> ContextReader;
        internal Action AfterApply;              // re-derive sliders, etc.
        internal ToolRunBinding Runner;

        internal Func<UIApplication, IReadOnlyList<Reference>, CapabilityResult> FaceWriter;
        internal Func<UIApplication, IEnumerable<Element>> ContextInputElements;
        internal Func<IEnumerable<Element>> InputElements;

        public ToolBinder FaceInputs(
            Func<UIApplication, IReadOnlyList<Reference>, CapabilityResult> write,
            Func<UIApplication, IEnumerable<Element>> read)
        { FaceWriter = write; ContextInputElements = read; return this; }

        public ToolBinder PickedElements(Func<IEnumerable<Element>> read)
        { InputElements = read; return this; }

        public ToolBinder Generate(string button, Func<string> blocker,
            Action run, Func<bool> busy = null, Func<string> outcome = null,
            bool modifiesModel = true, Func<UIApplication, string> approvalInputs = null,
            Action<string> onRejected = null)
        {
            // Without a run action, no runner is set and any previous Runner is kept.
            if (run == null) { return this; }
            Runner = new ToolRunBinding
            {
                Button = button ?? Verbatim.TextNeeded, Blocker = blocker ?? (() => null),
                Run = run, Busy = busy, Outcome = outcome, ModifiesModel = modifiesModel,
                ApprovalInputs = approvalInputs, OnRejected = onRejected
            };
            return this;
        }

        // ----- registrations: one per WPF control, named as the user sees it ----------
        public ToolBinder TextBox(string key, TextBox box, Func<bool> active = null)
        {
            if (box == null) { return this; }
            // Registering the same key again replaces the earlier binding; keys are compared
            // ignoring case.
            Map[key] = new SettingBinding
            {
                Get = () => box.Text ?? Verbatim.TextNeeded,
                Set = v => { box.Text = v; return true; },
                Active = () => box.IsEnabled && Shown(box) && (active?.Invoke() ?? true),
                CultureText = true
            };
            return this;
        }

        public ToolBinder Slider(string key, RangeBase slider, Func<bool> active = null)
        {
            if (slider == null) { return this; }
            Map[key] = new SettingBinding
            {
                Get = () => slider.Value.ToString(BvaBgT, CultureInfo.InvariantCulture),
                Set = v =>
                {
                    double d;
                    // Only invariant-culture text is accepted, so "1,5" fails to parse and the
                    // write returns false instead of changing the slider.
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { return false; }
                    // An out-of-range value is clamped rather than refused: with Minimum 0 and
                    // Maximum 10, "15" sets 10 and still returns true.
                    slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, d));
                    return true;
                },
                Active = () => slider.IsEnabled && Shown(slider) && (active?.Invoke() ?? true)
            };
            return this;
        }

        public ToolBinder Check(string key, ToggleButton toggle, Func<bool> active = null)
        {
            if (toggle == null) { return this; }
            Map[key] = new SettingBinding
            {
                Get = () => toggle.IsChecked.GetValueOrDefault() ? BvaBbl : BvaBbk,
                Set = v => { toggle.IsChecked = v == BvaBbl; return true; },
                Active = () => toggle.IsEnabled && Shown(toggle) && (active?.Invoke() ?? true)
            };
            return this;
        }

        // liveChoices: the combo's items can change while the page is open, so the
        // valid values are re-read from its current items rather than the list it
        // was built from.
        public ToolBinder Combo(string key, Selector combo, Func<bool> active = null, bool liveChoices = false)
        {
            if (combo == null) { return this; }
            SettingBinding b = new SettingBinding
            {
                Get = () => combo.SelectedItem == null ? Verbatim.TextNeeded : ItemText(combo.SelectedItem),
                Set = v =>
                {
                    for (int i = 0; i < combo.Items.Count; i++)
                    {
                        // The first item whose text matches, ignoring case, is selected; if no
                        // item matches, the selection is left as it was.
                        if (!string.Equals(ItemText(combo.Items[i]), v, StringComparison.OrdinalIgnoreCase)) { continue; }
                        combo.SelectedIndex = i;
                        return true;
                    }
                    return false;
                },
                Active = () => combo.IsEnabled && Shown(combo) && (active?.Invoke() ?? true)
            };
            // Live choices drop empty items, one fixed placeholder text and items starting with a
            // fixed prefix, then remove exact duplicates, keeping the first occurrence in list
            // order.
            if (liveChoices) { b.LiveChoices = () => combo.Items.Cast<object>()
                .Select(ItemText).Where(t => t.Length > 0 && t != BvaBgk && !t.StartsWith(BvaBgQ, StringComparison.Ordinal))
                .Distinct().ToList(); }
            Map[key] = b;
            return this;
        }

        public ToolBinder Radio(string key, Func<bool> active,
            params (string Canonical, ToggleButton Button)[] options)
        {
            (string Canonical, ToggleButton Button)[] valid = options.Where(o => o.Button != null).ToArray();
            // Buttons passed as null are dropped; if none remain, the key is not registered at
            // all.
            if (valid.Length == 0) { return this; }
            Map[key] = new SettingBinding
            {
                Get = () => valid.FirstOrDefault(o => o.Button.IsChecked.GetValueOrDefault()).Canonical ?? Verbatim.TextNeeded,
                Set = v =>
                {
                    (string Canonical, ToggleButton Button) hit = valid.FirstOrDefault(o => string.Equals(o.Canonical, v, StringComparison.OrdinalIgnoreCase));
                    // An unknown value refuses the write; other buttons are not unchecked here, so
                    // this relies on the buttons sharing a group.
                    if (hit.Button == null) { return false; }
                    hit.Button.IsChecked = true;
                    return true;
                },
                Active = () => valid.Any(o => o.Button.IsEnabled && Shown(o.Button)) && (active?.Invoke() ?? true)
            };
            return this;
        }

        // For a control whose location is a Revit parameter read/write rather than
        // a WPF one: the closure owns the element/parameter access, so nothing here
        // needs to know Revit's API.
        public ToolBinder Custom(string key, Func<string> get, Func<string, bool> set,
            Func<bool> active = null, Func<IReadOnlyList<string>> liveChoices = null)
        { Map[key] = new SettingBinding { Get = get, Set = set, Active = active ?? (() => true), LiveChoices = liveChoices }; return this; }

        public ToolBinder Context(Func<string> reader)
        { ContextReader = reader; return this; }

        public ToolBinder OnApplied(Action action)
        { AfterApply = action; return this; }

        // Marks an element whose own hidden state does not, by itself, make its
        // descendants count as hidden in Shown.
        private static readonly DependencyProperty StillAppliesProperty =
            DependencyProperty.RegisterAttached("ToolsStillApplies", typeof(bool), typeof(ToolBinder), new PropertyMetadata(false));
        internal static void StillApplies(UIElement element)
        { element?.SetValue(StillAppliesProperty, true); }
        internal static bool Shown(UIElement element)
        {
            Window window = Window.GetWindow(element);
            // With no window, or a hidden window, every control counts as shown; the ancestor walk
            // only runs when the window is visible but this element is not.
            if (window == null || !window.IsVisible || element.IsVisible) { return true; }
            // The window is visible but the element is not: any hidden ancestor up to
            // the window hides it, unless that ancestor is marked StillApplies.
            try
            {
                DependencyObject p = element;
                while (p != null && !(p is Window))
                {
                    UIElement ancestor = p as UIElement;
                    if (ancestor != null && ancestor.Visibility != Visibility.Visible
                        && !(bool)ancestor.GetValue(StillAppliesProperty)) { return false; }
                    // Visual parents are tried first and the logical parent is the fallback, so
                    // elements inside popups or templates whose visual parent is null can still be
                    // traced up to the window.
                    p = p is Visual ? VisualTreeHelper.GetParent(p) ?? LogicalTreeHelper.GetParent(p)
                        : LogicalTreeHelper.GetParent(p);
                }
                return true;
            }
            catch { return false; }
        }

        // The user-facing text of a combo/list item (ComboBoxItem wrappers included).
        internal static string ItemText(object item)
        {
            if (item == null) { return Verbatim.TextNeeded; }
            ComboBoxItem cbi = item as ComboBoxItem;
            // ComboBoxItem is checked before the broader ContentControl; both give the item's
            // content as text.
            if (cbi != null) { return Convert.ToString(cbi.Content, CultureInfo.InvariantCulture) ?? Verbatim.TextNeeded; }
            ContentControl cc = item as ContentControl;
            if (cc != null) { return Convert.ToString(cc.Content, CultureInfo.InvariantCulture) ?? Verbatim.TextNeeded; }
            TextBlock tb = item as TextBlock;
            if (tb != null) { return tb.Text ?? Verbatim.TextNeeded; }
            // Plain items fall back to their invariant-culture string form, so numeric items read
            // the same in every UI language.
            return Convert.ToString(item, CultureInfo.InvariantCulture) ?? Verbatim.TextNeeded;
        }
    }
}
