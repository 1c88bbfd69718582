/*
 * Builds the prompts and a strict JSON response schema for a model that proposes pattern option
 * directions, then parses its reply into PatternAiDirection objects. Pattern types, control
 * ranges, units and labels all come from the current tool's schema, which is read afresh on each
 * access through Schema. UserPrompt and ResponseSchema offer the same key groups and drivers that
 * Parse later enforces, so a reply is checked against the very lists the model was shown. Parse
 * drops unknown pattern types, keys outside the chosen family and repeated directions, clamps
 * numbers into range, and records each change in Adjusted. ExplorerPreset holds one variant's
 * heading, target, floor size and swept axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Tortabex
{
    /// <summary>
    /// Asks the model for named pattern option sets. Each direction is a whole,
    /// self-consistent recipe: its own pattern type, its own midpoints, its own
    /// acceptance bands, its own target percent and its own floor size. Every
    /// value is clamped to its control's range before it is used.
    /// </summary>
    internal static class PatternAiPlanner
    {
        /// <summary>
        /// Read on every access, so switching the current tool changes what every method below
        /// sees.
        /// </summary>
        static Pet.ToolSettings.ToolSchema Schema =>
            Pet.ToolSettings.ToolSchemas.All[Pet.ToolSettings.PixyToolSettings.Current_Tool];

        /// <summary>
        /// Every generated pattern type, in the Type dropdown's own order, minus
        /// the excluded ones. Derived from the schema so a newly added type is
        /// planned toward the moment it exists, rather than because someone
        /// remembered to edit this file.
        /// </summary>
        public static IReadOnlyList<string> PatternTypes =>
            Schema.Find("pattern_type").Choices
                .Where(t => !Excluded.Contains(t)).ToList();

        /// <summary>
        /// Types in this set are removed from PatternTypes. They therefore appear neither in the
        /// prompt menus nor in the response schema enum, and Parse skips any direction that names
        /// one.
        /// </summary>
        static readonly HashSet<string> Excluded = new()
        {
            "Allover - Quilted", "Remy - Boxes",
            "__LQ_DAYLIGHT_POST_ONLY__", "__LQ_PAIN_WINTER_ONLY__"
        };

        // The view lens drivers a lab direction may name.
        static readonly string[] Drivers =
        {
            "None (grid contour)", "Source Grid", "Source Solution",
            "Baked Diagram", "Earth lens proxy", "Privacy: Downwind lens"
        };

        // Each control key belongs to exactly one pattern FAMILY -- the grid
        // knobs, the Voronoi knobs, or the lab knobs -- and a setting the
        // chosen family never built still holds its stored value. Only the
        // family the model picked is trusted.
        static readonly string[] GridKeys = { "Circle Percent", "Circle Width %" };
        /// <summary>
        /// Together with GridKeys and LabKeys this forms the key enum in ResponseSchema, so the
        /// schema alone cannot stop a cross-family key; Parse does that.
        /// </summary>
        static readonly string[] VoronoiKeys =
            { "Blob Percent", "Blob Relativity Factor" };
        static readonly string[] LabKeys =
        {
            "param_Point", "Winter View band", "sun_hours", "Daylight band",
            "kernel_cm", "prevailing_deg", "Summer shade lens",
            "wind_deg", "gate_m"
        };

        /// <summary>
        /// Picks the key group that applies to a pattern type. The type equal to T_Note is voronoi,
        /// types the lab catalog reports as lab are lab, and every other type is grid.
        /// </summary>
        static string Family(string type)
        {
            if (type == Tortabex.Pet.ToolSettings.PixyToolSettings.T_Note) return "voronoi";
            return PatternLab.PatternLabCatalog.IsLab(type) ? "lab" : "grid";
        }

        /// <summary>
        /// Any family string other than "voronoi" or "lab" gets the grid keys.
        /// </summary>
        static IEnumerable<string> KeysFor(string family) =>
            family == "voronoi" ? VoronoiKeys
            : family == "lab" ? LabKeys
            : GridKeys;   // "grid" -- and, for safety, anything unknown

        /// <summary>
        /// Formats one prompt fragment as key, min..max, then unit; for example Min 0, Max 90 and
        /// unit deg give "wind_deg 0..90 deg". A missing bound leaves its side empty, as in "..50".
        /// The setting is used without a null check, so each key passed in must exist in the
        /// schema.
        /// </summary>
        static string Range(string key)
        {
            var d = Schema.Find(key);
            // Invariant culture keeps the decimal separator a dot whatever the machine's locale.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return $"{key} {(d.Min is { } lo ? lo.ToString("0.###", c) : "")}..{
                (d.Max is { } hi ? hi.ToString("0.###", c) : "")}{
                (string.IsNullOrEmpty(d.Unit) ? "" : $" {d.Unit}")}";
        }

        public static string SystemPrompt() =>
            "You are the experiment screen for a Revit pattern field tool. You are not "
            + "writing the final answer yet. You are choosing alternative view-lens "
            + "experiments so a later comparison screen can show real ground truth: which "
            + "external view lens actually matches the pattern.";

        /// <summary>
        /// Assembles the user prompt in order: the surface, the family knobs with their ranges and
        /// pattern-type menus split by Family, the band and floor-size rules, and finally the count
        /// and forbidden moves.
        /// </summary>
        public static string UserPrompt(PatternSurfaceBrief brief, int count,
            bool shareSurface = true)
        {
            var types = PatternTypes;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("VARIANT FIELD (visible-ground truth):");
            // When sharing is off, only the current pattern and mode are sent, not the full brief
            // description.
            sb.AppendLine(shareSurface
                ? brief.Describe()
                : "Surface details are not shared for this run.\n"
                    + $"Current pattern: {brief.CurrentPattern}\nCurrent mode: {brief.CurrentMode}.");
            sb.AppendLine();
            sb.AppendLine("Each variant must still be a coherent Pixy layout: pattern_type plus the controls for that "
                + "pattern family, plus a human-readable why. Do not return generic modifiers or support algorithms as the answer.\n"
                + "Pattern families are already selected: voronoi patterns use Blob controls; daylight/winter patterns use the Lab controls below. "
                + "Match the requested pattern_type's family exactly.\n"
                + "FREE knobs -- a degree slider or a percent or a bin size; "
                + "bases only, never bands:");
            // The grid menu lists only grid-family types and the lab line only lab-family types,
            // so each type is offered next to the knobs Parse will accept for it.
            sb.AppendLine("  grid patterns  : " + string.Join(", ", GridKeys.Select(Range))
                + "; pattern types: " + string.Join(", ", types.Where(t => Family(t) == "grid")) + ".");
            sb.AppendLine("  Blob/Voronoi   : " + string.Join(", ", VoronoiKeys.Select(Range)) + ".");
            sb.AppendLine("LAB patterns (daylight and winter) also accept: "
                + string.Join(", ", LabKeys.Select(Range))
                + "; view_lens_driver one of: " + string.Join(", ", Drivers)
                + "; pattern types: " + string.Join(", ", types.Where(t => Family(t) == "lab")) + ".");
            sb.AppendLine("  winter-view (winter_view_*) : sun_hours, kernel_cm, prevailing_deg, "
                + "pain_deg, wind_deg, gate_m (0..50); driver must be Earth lens proxy.\n"
                + "  daylight (daylight_*)       : sun_hours, kernel_cm, plus driver "
                + "Source Solution or Baked Diagram (offset: gate stays 0).\n"
                + "The self BANDS are NOT free sliders -- each is a margin "
                + "in its matched metric's OWN unit. To ask for a wider or tighter "
                + "band, scale its own spread column.\n"
                + "The direction's own idea of a covered piece is its floor size (cutoff_cm) -- "
                + "GROWING it thickens the carpet at the same percent.");
            sb.AppendLine();
            // The count appears here only as text; ResponseSchema(count) caps the array, and Parse
            // itself does not enforce the count.
            sb.AppendLine($"Return exactly {count} option directions. Each must be a different trade-off and name pattern_type from the menu. "
                + "low_score should explain what the camera calls a weak visible bridge; high_score should explain what it calls good carpet.\n"
                + "No direction may use Note-Image or Note-Text or move the deciding-surface switch or the Bridge Function / Bridge Parameter "
                + "pair, and no non-voronoi direction may choose Bridge algorithm Voronoi settings.");
            return sb.ToString();
        }

        /// <summary>
        /// Every object level goes through ObjectSchema, so each listed field is required and any
        /// extra field is rejected. The options array holds between 1 and count directions.
        /// </summary>
        public static JsonObject ResponseSchema(int count)
        {
            JsonObject Num() => new() { ["type"] = "number" };
            var eyed = GridKeys.Concat(VoronoiKeys).Concat(LabKeys).ToArray();

            var axis = ObjectSchema(new JsonObject
            {
                ["key"] = StringSchema(eyed),
                ["low"] = Num()
            }, "key", "low");

            var band = ObjectSchema(new JsonObject
            {
                ["key"] = StringSchema(eyed),
                ["low_pct"] = Num(), ["high_pct"] = Num()
            }, "key", "low_pct", "high_pct");

            // A direction may carry up to 6 midpoints and 1 to 3 bands; even_split is a string
            // enum, which Parse reads as text.
            var dir = ObjectSchema(new JsonObject
            {
                ["name"] = StringSchema(null),
                ["why"] = StringSchema(null),
                ["pattern_type"] = StringSchema(PatternTypes),
                ["Pixel Use Mode"] = StringSchema(new[] { "Voronoi_Map", "Hierarchical_Clusters" }),
                ["view_lens_driver"] = StringSchema(Drivers),
                ["control"] = new JsonObject { ["type"] = "array", ["items"] = axis, ["maxItems"] = 6 },
                ["band_adjust"] = new JsonObject { ["type"] = "array", ["items"] = band, ["minItems"] = 1, ["maxItems"] = 3 },
                ["target_percent"] = Num(), ["cutoff_cm"] = Num(),
                ["even_split"] = StringSchema(new[] { "true", "false" })
            }, "name", "why", "pattern_type", "Pixel Use Mode", "view_lens_driver",
               "control", "band_adjust", "target_percent", "cutoff_cm", "even_split");

            return ObjectSchema(new JsonObject
            {
                ["options"] = new JsonObject
                {
                    ["type"] = "array", ["items"] = dir, ["minItems"] = 1, ["maxItems"] = count
                }
            }, "options");
        }

        /// <summary>
        /// Returns an empty list when the text is not JSON, or when it holds neither an "options"
        /// array nor a bare array. Otherwise it returns one direction per accepted entry, in reply
        /// order.
        /// </summary>
        public static List<PatternAiDirection> Parse(string json, string currentMode)
        {
            var list = new List<PatternAiDirection>();
            JsonNode? root;
            try { root = JsonNode.Parse(StripFence(json)); }
            catch { return list; }

            // Accepts either {"options":[...]} or a top-level array.
            var arr = ((root as JsonObject)?["options"]) as JsonArray ?? root as JsonArray;
            if (arr == null) return list;

            var c = System.Globalization.CultureInfo.InvariantCulture;
            var patternTypes = PatternTypes;
            // Entries that are not JSON objects are skipped.
            foreach (var n in arr.OfType<JsonObject>())
            {
                var rawType = Text(n["pattern_type"]);
                // Matching ignores case, but the stored type keeps the menu's own spelling.
                var type = patternTypes.FirstOrDefault(t =>
                    string.Equals(t, rawType, StringComparison.OrdinalIgnoreCase));
                if (type is null) continue;   // never silently swap pattern type

                var family = Family(type);
                var mine = new HashSet<string>(KeysFor(family));

                // Name is cut to 40 characters and Why to 220 through Trim.
                var d = new PatternAiDirection
                {
                    Name = Trim(Text(n["name"]), 40),
                    Why = Trim(Text(n["why"]), 220),
                    PatternType = type
                };
                // An empty name falls back to the pattern type.
                if (d.Name.Length == 0) d.Name = type;

                // Base entries are kept in insertion order, and together they make the signature
                // used for removing repeats.
                d.Base.Add(new("pattern_type", type));

                // An unknown Pixel Use Mode falls back to the current mode.
                var pum = Text(n["Pixel Use Mode"]);
                // For example, a reply value of "foo" becomes Hierarchical_Clusters when the
                // current mode is Hierarchical_Clusters, and becomes Voronoi_Map for any other
                // current mode.
                pum = pum == "Voronoi_Map" || pum == "Hierarchical_Clusters" ? pum
                    : currentMode == "Hierarchical_Clusters" ? "Hierarchical_Clusters" : "Voronoi_Map";
                d.Base.Add(new("Pixel Use Mode", pum));

                // A lab direction names the view lens driver its camera truth
                // should be compared to.
                if (family == "lab")
                {
                    // Matching ignores case; a missing or unknown driver becomes "None (grid
                    // contour)".
                    var driver = Drivers.FirstOrDefault(x => string.Equals(
                        x, Text(n["view_lens_driver"]), StringComparison.OrdinalIgnoreCase))
                        ?? "None (grid contour)";
                    d.Base.Add(new("view_lens_driver", driver));
                }

                // Midpoints. Clamp into the control's range and only accept
                // keys this pattern family actually builds.
                if (n["control"] is JsonArray ctrl)
                foreach (var e in ctrl.OfType<JsonObject>())
                {
                    var key = Text(e["key"]);
                    // Rejects keys outside the family and keys already in Base, so the first value
                    // for a key wins. An empty key is skipped without a note.
                    if (!mine.Contains(key) || d.Base.Any(b => b.Key == key))
                    {
                        if (key.Length > 0)
                            d.Adjusted.Add(key + " is not a control of " + type + " -- ignored");
                        continue;
                    }
                    // A missing or non-numeric low is dropped silently.
                    if (!Number(e["low"], out var lo)) continue;
                    // Clamping and rounding both produce a note. For example, with a range of
                    // 0..50, 62.4 becomes 50; on a non-integer control, 3.456 becomes 3.46.
                    var v = Clamp(key, lo);
                    if (Math.Abs(v - lo) > 1e-9)
                        d.Adjusted.Add($"{key} {lo.ToString("0.###", c)} -> {v.ToString("0.###", c)}");
                    d.Base.Add(new(key, Pet.ToolSettings.PixyToolSettings.Format(v)));
                }

                // Acceptance bands, as margins in the matched metric's own unit.
                if (n["band_adjust"] is JsonArray bnd)
                foreach (var e in bnd.OfType<JsonObject>())
                {
                    var key = Text(e["key"]);
                    // Keys outside the family and repeated band keys are skipped here without a
                    // note, unlike midpoints.
                    if (!mine.Contains(key) || d.Axes.Any(a => a.Item1 == key)) continue;
                    // Checked after the key filter, so the first three valid bands win and the
                    // loop stops there.
                    if (d.Axes.Count >= 3) break;   // at most three bands
                    if (!Number(e["low_pct"], out var la) || !Number(e["high_pct"], out var lb)) continue;
                    var la2 = Clamp(key, la);
                    var lb2 = Clamp(key, lb);
                    // Swapping guarantees low <= high whatever order the model used.
                    if (lb2 < la2) (la2, lb2) = (lb2, la2);
                    if (lb2 - la2 < 1e-6)
                    {
                        // A point band is no margin at all and the leg will not
                        // sweep one. Widen it around where the model put it.
                        var s = Schema.Find(key);
                        // For example, both ends at 40 give half = max(1, 10) = 10, so the band
                        // becomes 30..50, trimmed to the schema bounds. Both ends at 2 give half
                        // 1, so the band becomes 1..3.
                        var half = Math.Max(1, Math.Abs(la2) * 0.25);
                        la2 = Math.Max(s.Min ?? la2 - half, la2 - half);
                        lb2 = Math.Min(s.Max ?? lb2 + half, lb2 + half);
                    }
                    d.Axes.Add((key, la2, lb2));
                }

                // A direction that names no band is nothing but a noise draw,
                // so give it its family's canonical bands.
                if (d.Axes.Count == 0)
                {
                    // The default pair for each family is two of that family's own keys.
                    foreach (var key in family == "lab"
                        ? new[] { "param_Point", "sun_hours" }
                        : family == "voronoi"
                            ? new[] { "Blob Percent", "Blob Relativity Factor" }
                            : new[] { "Circle Percent", "Circle Width %" })
                    {
                        var s = Schema.Find(key);
                        // Each pair is intersected with the schema range, where a missing Min
                        // counts as 0 and a missing Max as 1. For example, Circle Percent with a
                        // schema range of 0..5 gives 1..3.5. These keys must exist in the schema,
                        // because s is used without a null check.
                        var (abLo, abHi) = key == "param_Point" ? (15d, 60d)
                            : key == "sun_hours" ? (20d, 80d)
                            : key == "Blob Percent" ? (15d, 80d)
                            : key == "Blob Relativity Factor" ? (1d, 999d)
                            : key == "Circle Percent" ? (1d, 3.5d)
                            : (0d, 90d);
                        d.Axes.Add((key, Math.Max(s.Min ?? 0, abLo),
                            Math.Min(s.Max ?? 1, abHi)));
                    }
                    d.Adjusted.Add("no band named -- added Circle Percent 45..75 "
                        + "and Circle Width % 1..999 as the default acceptance leg");
                }

                // For example, 120 becomes 90 and 0 becomes 2; a missing or non-numeric value
                // gives 35.
                d.TargetPercent = Number(n["target_percent"], out var tg)
                    ? Math.Max(2, Math.Min(90, tg)) : 35;
                // Floor size is limited to 0.5..100 cm, and defaults to 5.
                d.MinPieceCm = Number(n["cutoff_cm"], out var cu)
                    ? Math.Max(0.5, Math.Min(100, cu)) : 5;
                // Any value other than "false" (ignoring case), including a missing one, means
                // true.
                d.PreferEven = !string.Equals(
                    Text(n["even_split"]), "false", StringComparison.OrdinalIgnoreCase);

                // Drop directions whose settings repeat an earlier one.
                var sig = string.Join(";", d.Base.Select(b => b.Key + "=" + b.Value));
                if (!list.Any(x => string.Join(";", x.Base.Select(b => b.Key + "=" + b.Value)) == sig))
                    list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// A key not in the schema is returned unchanged and unrounded. A missing bound leaves that
        /// side open. Integer controls round to whole numbers and others to two decimals;
        /// Math.Round's default rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        static double Clamp(string key, double v)
        {
            var s = Schema.Find(key);
            if (s is null) return v;
            v = Math.Max(s.Min ?? v, Math.Min(s.Max ?? v, v));
            return s.Kind == Pet.ToolSettings.SettingKind.Integer
                ? Math.Round(v) : Math.Round(v, 2);
        }

        /// <summary>
        /// Strips a Markdown code fence: the first line, with its backticks and any language tag,
        /// is dropped, along with everything from the last triple backtick on. Null becomes empty,
        /// which JsonNode.Parse then rejects.
        /// </summary>
        static string StripFence(string s)
        {
            s = (s ?? "").Trim();
            if (s.StartsWith("```", StringComparison.Ordinal))
            {
                var nl = s.IndexOf('\n');
                s = nl >= 0 ? s.Substring(nl + 1) : s;
                var i = s.LastIndexOf("```", StringComparison.Ordinal);
                if (i >= 0) s = s.Substring(0, i);
            }
            return s;
        }

        /// <summary>
        /// A string node comes back trimmed. A non-string node such as the number 12 throws on
        /// GetValue&lt;string&gt; and falls back to ToString, giving "12". A null node gives "".
        /// </summary>
        static string Text(JsonNode? n)
        {
            try { return n?.GetValue<string>()?.Trim() ?? ""; }
            catch { return n?.ToString()?.Trim() ?? ""; }
        }

        /// <summary>
        /// A JSON number is read directly. A string such as "12.5" throws on GetValue&lt;double&gt;
        /// and is parsed through TryNumber instead. v is zeroed first, so a false result always
        /// leaves v at 0 when the node is null.
        /// </summary>
        static bool Number(JsonNode? n, out double v)
        {
            v = 0;
            if (n is null) return false;
            try
            {
                v = n.GetValue<double>();
                return !double.IsNaN(v) && !double.IsInfinity(v);
            }
            catch { return Pet.ToolSettings.PixyToolSettings.TryNumber(Text(n), out v); }
        }

        /// <summary>
        /// For example, a 50-character name with max 40 keeps its first 39 characters, drops
        /// trailing spaces, and adds "...".
        /// </summary>
        static string Trim(string s, int max) =>
            s.Length <= max ? s : s.Substring(0, max - 1).TrimEnd() + "...";

        /// <summary>A schema control key as the modeler sees it -- its label.
        /// Falls back to the key itself so an unknown key shows its own name.</summary>
        public static string Label(string key)
        {
            // An unknown key yields the key itself rather than null.
            var d = Schema.Find(key);
            return d is null ? key : d.Label;
        }

        /// <summary>A schema control's unit, or empty when it has none.</summary>
        public static string Unit(string key) => Schema.Find(key)?.Unit ?? "";

        /// <summary>
        /// Each string becomes its own JSON value node in a new array.
        /// </summary>
        internal static JsonArray JsonArrayOf(IEnumerable<string> items) =>
            new JsonArray(items.Select(i => (JsonNode)JsonValue.Create(i)!).ToArray());

        /// <summary>
        /// With no enum, only the string type is constrained.
        /// </summary>
        internal static JsonObject StringSchema(IEnumerable<string>? e = null)
        {
            if (e is not null)
                return new() { ["type"] = "string", ["enum"] = JsonArrayOf(e) };
            return new() { ["type"] = "string" };
        }

        /// <summary>
        /// additionalProperties false makes the model's output match the listed properties exactly.
        /// </summary>
        internal static JsonObject ObjectSchema(JsonObject props, params string[] required) => new()
        {
            ["type"] = "object", ["properties"] = props,
            ["required"] = JsonArrayOf(required), ["additionalProperties"] = false
        };
    }

    /// <summary>
    /// One explorer variant: its heading, target percent, minimum piece size,
    /// and the swept axes with their ranges.
    /// </summary>
    internal sealed class ExplorerPreset
    {
        public string Heading = "";
        public double TargetPercent;
        public double MinPieceCm;
        public List<(string Key, double From, double To)> Axes = new();
        /// <summary>
        /// Defaults to true, as Parse does for any even_split value other than "false".
        /// </summary>
        public bool PreferEven = true;
    }
}
