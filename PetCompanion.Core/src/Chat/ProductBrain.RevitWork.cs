/*
 * Registers the Revit-facing capabilities and backs the tool-settings suggestion flow. The
 * capabilities cover navigation, planned model edits, a picture of the active view, installing
 * local vision and speech, schedule export and a standards check. Most handlers cast
 * HostInspection to a host interface and forward the arguments; their availability predicates
 * check for that interface, an open document and a non-busy host. SuggestSettingsAsync checks a
 * tool's proposed values with the host and keeps them as a draft in _suggestedSettings.
 * ResolveSettingsAsync later returns that draft when a call carries no explicit values, but
 * rejects it once it is 30 minutes old or its fields have been edited since.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Ai;

namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
    // Revit navigation and bounded edits: registered whenever the host can edit, gated the same
    // way navigate_revit is. Both wait out a busy Revit.
    private void RegisterRevitWork()
    {
        // Starts from the shared target fields and adds the navigation-only ones on top; action is
        // the name passed to Lenient with these fields, as schedule is for revit_export.
        var navigateFields = TargetFields();
        // The action field takes a type of "string" plus its allowed values; fields such as limit,
        // start or count pass null as the second argument instead.
        navigateFields["action"] = Field(
            "open_view = open a view or sheet by name; show = select and zoom to elements; " +
            "select = select them; isolate = temporarily isolate them in the active view; " +
            "section_box = 3D section box around them; reset_view = undo a temporary isolate",
            "string", "open_view", "show", "select", "isolate", "section_box", "reset_view");
        navigateFields["view"] = Field("For open_view: the view or sheet name, e.g. Level 1, A101, {3D}");
        navigateFields["sort"] = Field("Optional: largest or smallest by measure, e.g. the largest room", "string", "largest", "smallest");
        navigateFields["measure"] = Field("What sort compares", "string", "area", "volume", "length");
        navigateFields["limit"] = Field("Optional: how many elements after sorting, e.g. 1 for 'the largest'", null);
        // The handler's non-null cast of HostInspection relies on the available predicate, which
        // only reports the capability when the host implements ICompanionProjectEdit, a document
        // is open and no interactive run is in progress.
        Capabilities.Register(new CapabilityDefinition(
            "revit_navigate", "Navigate the model", CapabilityKind.Navigation,
            Lenient(navigateFields, "action"),
            false, CapabilityApproval.None, false, true,
            "Revit opened the view or selected/isolated/boxed the elements it found",
            "Open views and sheets, or find elements and show, select, isolate or section-box them. " +
            "Changes only what the user sees; needs no approval. Examples: 'open the Level 1 plan' = " +
            "open_view view Level 1; 'show me the largest room' = show category Rooms sort largest " +
            "measure area limit 1; 'isolate all fire-rated doors' = isolate category Doors parameter " +
            "Fire Rating op present; 'show everything again' or 'unisolate' = reset_view (no category); " +
            "'isolate the curtain walls' = isolate category Walls name_contains curtain."),
            (args, ct) => ((ICompanionProjectEdit)HostInspection!).NavigateAsync(args, ct),
            available: () => HostInspection is ICompanionProjectEdit && _hasDocument && !_interactiveBusy);

        // Becomes the description of revit_edit; each example maps a spoken request onto an action
        // plus its fields, so new actions need a matching example here to be picked reliably.
        const string writesModel =
            "Plan a change to the Revit model itself; Revit computes it and the user approves the exact plan " +
            "before anything changes. Bulk parameters (set_parameter, copy_parameter, text_case, fill_missing marks), " +
            "renumber (rooms, doors, sheets order), change_type, color_by_parameter (active view graphics only) and " +
            "clear_colors, apply_template, documentation (create_sheets, sheets_for_views, create_plans, tag_untagged in the " +
            "active view), modelling (create_levels, create_grids, copy_to_levels for selected elements, place_rooms " +
            "in enclosed areas, floors_from_rooms, ceilings_from_rooms, place_along = a row of a family type along " +
            "the selected walls or lines), room_elevations (interior elevations per room), import_csv (a spreadsheet, " +
            "e.g. an exported schedule edited in Excel, written back into parameters). Which elements: category/level/selection plus " +
            "where_parameter/where_op/where_value. Examples: 'set Fire Rating to 60 min on all doors on " +
            "Level 1' = set_parameter category Doors level Level 1 parameter Fire Rating value 60 min; " +
            "'renumber the rooms on level 1 from 101' = renumber category Rooms level Level 1 parameter " +
            "Number start 101; 'colour walls by fire rating' = color_by_parameter category Walls parameter " +
            "Fire Rating; 'add 5 levels at 3.2 m' = create_levels count 5 spacing 3.2 m; 'copy the selected walls " +
            "to all levels' = copy_to_levels selection true levels all; 'make a sheet for every floor plan' = " +
            "sheets_for_views view_type floor plan views all; 'create floor plans for levels that have none' = " +
            "create_plans view_type floor plan; 'ceiling plans for every level' = create_plans view_type ceiling " +
            "plan; 'set each door's Comments to its mark and level' = compute_parameter category Doors " +
            "parameter Comments formula {Mark} + ' - ' + {Level}; use compute_parameter for any value worked out " +
            "from other values (a one-off script); 'make the Comments of all walls uppercase' = text_case category " +
            "Walls parameter Comments case upper; 'fill in missing marks on walls starting at W-01' = fill_missing " +
            "category Walls parameter Mark prefix W- start 1 digits 2 (marks and numbers are parameter values; tags are annotations); 'tag the " +
            "untagged doors in this view' = tag_untagged category Doors; 'number the doors after their rooms' = " +
            "renumber category Doors parameter Mark order by_room; 'do what I just did on every level' or 'repeat " +
            "that on the other floors' = repeat_on_levels levels all (Revit knows what the user's last " +
            "change added); 'import the door schedule back from excel' = import_csv file Door Schedule; 'grids 5 by 4 at 6 m' = create_grids count 5 count_y 4 spacing 6 m; " +
            "'interior elevations for the rooms on level 1' = room_elevations category Rooms level Level 1; " +
            "'place 6 desks along the selected wall' = place_along new_type Desk count 6; " +
            "'a light every 2 m along this line' = place_along new_type light spacing 2 m; " +
            "'apply template X to all sections' = apply_template template X view_type section views all; " +
            "'floors in all rooms on level 1' = floors_from_rooms category Rooms level Level 1; " +
            "'place rooms in all enclosed areas on Level 0' = place_rooms level Level 0.";
        // The edit variant of the target fields; the allowed action values come from
        // RevitEditActions rather than an inline list.
        var editFields = TargetFields(edit: true);
        editFields["action"] = Field("The edit to plan", "string", RevitEditActions);
        editFields["parameter"] = Field("The parameter to write (set_parameter, copy_parameter target, text_case, fill_missing, renumber: Mark or Number) or to colour by (color_by_parameter)");
        editFields["value"] = Field("set_parameter: the value to write, e.g. 60 min, 3 m, Yes", null);
        editFields["from_parameter"] = Field("copy_parameter: the parameter to copy from");
        editFields["formula"] = Field("compute_parameter: one expression giving the new value from other values, e.g. {Mark} + ' - ' + {Level}, upper({Comments}), " +
            "if({Function} = 'Exterior', '60 min', '30 min'), round({Length} / 2, 0). Parameters in " +
            "braces; text in quotes; functions upper lower title trim len left right replace contains " +
            "number text round if; also {Level} {Type} {Family} {Id}");
        editFields["case"] = Field("text_case: upper, lower or title", "string", "upper", "lower", "title");
        editFields["prefix"] = Field("renumber/fill_missing/create_sheets/sheets_for_views/create_levels: text before each number, e.g. D- or A or 'Level '");
        editFields["start"] = Field("First number, e.g. 1 or 101", null);
        editFields["step"] = Field("Number step, e.g. 1", null);
        editFields["digits"] = Field("Pad numbers to this many digits, e.g. 3 gives 001", null);
        editFields["order"] = Field("renumber order: sequence (level by level, top-left first) or by_room (doors/windows after their room: 101-A)", "string", "sequence", "by_room");
        editFields["new_type"] = Field("change_type: the type to switch to; floors_from_rooms/ceilings_from_rooms: optional floor or ceiling type");
        editFields["template"] = Field("apply_template/create_plans: view template name");
        editFields["view_type"] = Field("apply_template/sheets_for_views/create_plans: floor plan, ceiling plan, section, elevation or 3D");
        editFields["views"] = Field("apply_template/sheets_for_views: view names separated by commas, or all");
        editFields["sheets"] = Field("create_sheets: list like ['A101 Ground Floor Plan', 'A102 First Floor Plan']", "array");
        editFields["count"] = Field("create_levels: how many levels; create_sheets: how many when no list", null);
        editFields["spacing"] = Field("create_levels: floor-to-floor height, e.g. 3.2 m", null);
        editFields["levels"] = Field("copy_to_levels: target level names separated by commas, or all (every level above)");
        editFields["height"] = Field("ceilings_from_rooms: ceiling height above the level, e.g. 2.7 m", null);
        editFields["title_block"] = Field("create_sheets/sheets_for_views: optional title block name");
        editFields["create_plans"] = Field("create_levels: also create a floor plan per level (default true)", null);
        editFields["every_level"] = Field("create_plans: also for levels that already have one", null);
        // Tells the model to pass the name as the user said it and leave finding the file to
        // Revit, so it doesn't stop to ask for a path.
        editFields["file"] = Field("import_csv: the spreadsheet's name or path as the user said it, e.g. Door Schedule " +
            "('the door schedule' = Door Schedule); Revit finds the file on this PC, so never ask the " +
            "user for it; empty = the newest one exported for this project");
        editFields["key"] = Field("import_csv: optional column that identifies each element, e.g. Mark, Number, Id");
        editFields["count_y"] = Field("create_grids: how many lettered grids (A, B, C...); count is the numbered grids", null);
        editFields["spacing_y"] = Field("create_grids: spacing of the lettered grids if different, e.g. 8 m", null);
        editFields["scale"] = Field("room_elevations: view scale, e.g. 50 for 1:50", null);
        editFields["side"] = Field("place_along: which side of the wall, interior (default) or exterior", "string", "interior", "exterior");
        // Explicit approval with a prepare step: PrepareEditAsync turns the fields into a plan
        // that is shown first, and the run handler then reads only a "plan" string from its
        // arguments, not the edit fields.
        Capabilities.Register(new CapabilityDefinition(
            "revit_edit", "Edit the Revit model", CapabilityKind.ModelOperation,
            Lenient(editFields, "action"),
            true, CapabilityApproval.Explicit,
            false, false,
            "Revit committed one transaction; the result counts what changed and " +
            "Undo This Run restores it", writesModel),
            async (args, ct) =>
            {
                // Revit planned the edit, the user approved the exact plan, Revit changed it.
                var result = await ((ICompanionProjectEdit)HostInspection!).RunEditAsync(args["plan"]!.GetValue<string>(), ct);
                // Only results offering a RevertRun button are remembered, always under the single
                // key "Pet edit", so a newer revertible edit replaces the older one; a null
                // Buttons list compares as not true and stores nothing.
                if (result.Buttons?.Any(b => b.Kind == CompanionActionKind.RevertRun) == true)
                    _lastToolRuns["Pet edit"] = result;
                return result;
            },
            available: () => HostInspection is ICompanionProjectEdit && _hasDocument && !_interactiveBusy,
            prepare: (args, ct) => ((ICompanionProjectEdit)HostInspection!).PrepareEditAsync(args, ct));

        // Picture of the active Revit view, so Pixy can see what she is working on; never sent anywhere.
        Capabilities.Register(new CapabilityDefinition(
            "revit_view_image", "Picture of the view", CapabilityKind.Read,
            Lenient(new JsonObject(), Array.Empty<string>()),
            false, CapabilityApproval.None, false, true,
            "Revit exported the active view as a picture on this computer",
            "A picture of the active Revit view for Pixy's own vision. Used by the look request; never sent anywhere."),
            (_, ct) => ((ICompanionViewImage)HostInspection!).CaptureActiveViewAsync(ct),
            available: () => HostInspection is ICompanionViewImage && _hasDocument && !_interactiveBusy);

        // Runs only after explicit approval of the fixed text from prepare, which passes an empty
        // argument object to the handler.
        Capabilities.Register(new CapabilityDefinition(
            "vision_install", "Install Pixy's vision", CapabilityKind.Navigation,
            Lenient(new JsonObject(), Array.Empty<string>()),
            false, CapabilityApproval.Explicit, false, false,
            "The image encoder was downloaded and checked against its published checksum",
            "Download the image encoder for Pixy's local brain so it can look at Revit views."),
            async (_, ct) =>
            {
                // The pattern both tests and binds the local brain; any other brain returns a
                // failure result instead of throwing.
                if (_local is not SmartPet smart)
                    return CapabilityResult.Fail("Pixy's local brain isn't set up.");
                // P0 formats the fraction as a whole percentage in the current culture, e.g. 0.456
                // shows as 46%.
                var progress = new Progress<AiProgress>(p => Capabilities.ReportProgress($"Downloading vision… {p.Fraction:P0}"));
                var installed = await smart.InstallVisionAsync(progress, ct);
                // Whatever InstallVisionAsync returns goes into the second argument, the slot
                // other results fill with their message text.
                return new CapabilityResult("completed", installed, true, null);
            },
            available: () => _local is SmartPet,
            prepare: (_, ct) => Task.FromResult(new CapabilityPreparation(new JsonObject(),
                "**Let Pixy see your Revit views**\n\n" +
                "Downloads Pixy's vision add-on (about 0.9 GB per brain) from Google's Gemma page on " +
                "Hugging Face, checks it against its published checksum, and keeps it on this computer. " +
                "Pictures of your views stay on this computer.")));

        // Same approval and guard shape as vision_install, but the install goes through
        // smart.Store and the result text is fixed.
        Capabilities.Register(new CapabilityDefinition(
            "speech_install", "Install Pixy's hearing", CapabilityKind.Navigation,
            Lenient(new JsonObject(), Array.Empty<string>()),
            false, CapabilityApproval.Explicit, false, false,
            "The speech engine and model were downloaded and checked against their published checksums",
            "Download the speech engine so the user can talk to Pixy."),
            async (_, ct) =>
            {
                if (_local is not SmartPet smart)
                    return CapabilityResult.Fail("Pixy's local brain isn't set up.");
                var progress = new Progress<AiProgress>(p => Capabilities.ReportProgress($"Downloading speech… {p.Fraction:P0}"));
                // The returned task is awaited only for completion or failure; a thrown exception
                // ends the handler before the success result.
                await smart.Store.InstallSpeechAsync(progress, ct);
                return new CapabilityResult("completed", "Hearing installed. Press the microphone, speak, and press it again to send.", true, null);
            },
            available: () => _local is SmartPet,
            prepare: (_, ct) => Task.FromResult(new CapabilityPreparation(new JsonObject(),
                "**Let Pixy hear you**\n\n" +
                "Downloads whisper.cpp (9 MB, from its GitHub release) and its multilingual speech model (60 MB, from " +
                "Hugging Face), checks both against their published checksums and keeps them on this computer. Your voice " +
                "is recorded only while the microphone button is on and never leaves this computer.")));

        // schedule is the one named field, and it accepts a single schedule name or all.
        Capabilities.Register(new CapabilityDefinition(
            "revit_export", "Export schedules", CapabilityKind.Navigation,
            Lenient(new JsonObject { ["schedule"] = Field("Schedule name, or all") }, "schedule"),
            false, CapabilityApproval.None, false, true,
            "Revit wrote the CSV files and returned their folder",
            "Export Revit schedules as CSV files that open in Excel, into Documents\\Pixy Exports. Writes files only; the model is not changed."),
            (args, ct) => ((ICompanionProjectEdit)HostInspection!).ExportAsync(args, ct),
            available: () => HostInspection is ICompanionProjectEdit && _hasDocument && !_interactiveBusy);

        // Every field is optional; an empty array is passed where other capabilities name their
        // key field.
        Capabilities.Register(new CapabilityDefinition(
            "standards_check", "Check project standards", CapabilityKind.Read,
            Lenient(new JsonObject
            {
                ["required"] = Field("Optional list of {category, parameter} that must be filled in, e.g. Doors Mark", "array"),
                ["clash_a"] = Field("Optional: first category for a clash check, e.g. Ducts"),
                ["clash_b"] = Field("Optional: second category for a clash check, e.g. Structural Framing")
            }, Array.Empty<string>()),
            false, CapabilityApproval.None, false, true,
            "Revit checked naming, sheets, required values and optional clashes",
            "Check project standards: default or copied view names, unnamed or empty sheets, required " +
            "parameter values (rooms numbered and named, doors and windows marked by default), and optional solid clashes " +
            "between two categories. Read-only."),
            async (args, ct) =>
            {
                // The host may return null, so every read below goes through null-conditional
                // access.
                var result = await ((ICompanionProjectEdit)HostInspection!).CheckStandardsAsync(args, ct);
                // A missing result or a missing status becomes "unavailable", which later counts
                // as not succeeded.
                var status = result?["status"]?.ToString() ?? "unavailable";
                // If findings is not an array, the host's own detail is shown, or a fallback if
                // that is missing too; an empty array gives the all-clear; otherwise one bullet
                // per finding, e.g. {rule: Unnamed sheets, count: 3} becomes "• Unnamed sheets:
                // 3".
                var detail = result?["findings"] is not JsonArray findings
                    ? result?["detail"]?.ToString() ?? "The check could not run."
                    : findings.Count == 0
                        ? "No standards issues found by these checks."
                        : string.Join("\n", findings.Select(finding => $"• {finding?["rule"]}: {finding?["count"]}"));
                // Success means exactly the status "observed"; the raw host result is attached
                // whatever the status.
                return new CapabilityResult(status, detail, status == "observed", result);
            },
            available: () => HostInspection is ICompanionProjectEdit && _hasDocument && !_interactiveBusy);
    }


    /// <summary>
    /// tool_id is required, because GetValue on a missing node throws. Values extracts the proposed
    /// settings, and an empty set fails before the host is contacted.
    /// </summary>
    private async Task<CapabilityResult> SuggestSettingsAsync(JsonObject args, CancellationToken cancel)
    {
        var tool = args["tool_id"]!.GetValue<string>();
        var values = Values(args);
        if (values.Count == 0)
            return CapabilityResult.Fail("A recommendation must contain explicit settings, not defaults.");
        // Unconditional cast, so this path assumes the host implements ICompanionToolSettings.
        var host = (ICompanionToolSettings)HostInspection!;
        var view = await host.ReadAsync(tool, cancel);
        // Both a missing view and one reporting Unavailable stop here, before anything is proposed
        // or stored.
        if (view is null || view.Unavailable is not null)
            return CapabilityResult.Fail("I can't read that tool's settings right now, so I didn't suggest anything.");
        // Small talkers write their own spelling ("reinforcement-junction" where the label reads
        // "Reinforcement junctions"); map variants onto the real key instead of failing on them.
        values = CanonicalKeys(view, values);
        // The host validates the canonical values; its Problems are text messages and Changes goes
        // back in the result data.
        var proposal = await host.ProposeAsync(tool, values, cancel);
        // The "already set" problem is dropped, so suggesting values that match the current ones
        // still succeeds.
        var problems = proposal.Problems.Where(p => p != "Those values are already set.").ToArray();
        if (problems.Length > 0) return new CapabilityResult("invalid_arguments",
            string.Join(" ", problems) + " Nothing was changed.", false);
        // The baseline is captured only while the tool window is open; an empty baseline later
        // makes ResolveSettingsAsync skip the edited-field check. The values are copied into a new
        // dictionary.
        _suggestedSettings[tool] = new SettingsDraft(DateTimeOffset.UtcNow,
            new Dictionary<string, string>(values),
            view.Open ? view.Settings.ToDictionary(s => s.Key, s => s.Value) : new(), view.Context);
        // Joining with "\n• " bullets every item after the first; the message prefix supplies the
        // first bullet.
        var shown = string.Join("\n• ", values.Select(p => Shown(view, p.Key, p.Value)));
        // Both labels send the same "apply them" text; only the wording shown reflects whether the
        // window is open.
        var buttons = new[] { new ChatSuggestion(view.Open ? "Apply them" : "Open and apply them", "apply them") };
        return new CapabilityResult("suggested",
            $"Suggested for {view.ToolName}:\n• {shown}" + (view.Open ? "\nI haven't changed the window yet." : $"\n{view.ToolName} is closed, so nothing was changed yet."),
            true, JsonSerializer.SerializeToNode(new { tool, values, changes = proposal.Changes }))
        { Suggestions = buttons };
    }

    /// <summary>Map what a small talker wrote onto the tool's real setting keys, ignoring case,
    /// spaces and hyphens ("reinforcement-junction" reads as "Reinforcement junctions"), so it
    /// never has to repeat the provider's own spelling. Unknown keys pass through unchanged.</summary>
    internal static IReadOnlyDictionary<string, string> CanonicalKeys(
        ToolSettingsView view, IReadOnlyDictionary<string, string> values)
    {
        // Keeps only lowercased letters and digits, e.g. "Bar-Spacing" and "bar spacing" both
        // become "barspacing".
        static string Loose(string s) =>
            new string(s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c)).ToArray());
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            var wanted = Loose(pair.Key);
            // Loose matches are collected as lists so that ambiguity can be detected: with two or
            // more matches the key is not mapped.
            var sameAsKey = view.Settings.Where(s => Loose(s.Key) == wanted).ToList();
            var sameAsLabel = view.Settings.Where(s => Loose(s.Label) == wanted).ToList();
            // Priority: an exact case-insensitive key, then a single loose key match, then a
            // single loose label match; otherwise the written key passes through unchanged.
            var real = view.Settings.FirstOrDefault(s => string.Equals(s.Key, pair.Key, StringComparison.OrdinalIgnoreCase))
                ?? (sameAsKey.Count == 1 ? sameAsKey[0]
                    : sameAsLabel.Count == 1 ? sameAsLabel[0]
                    : null);
            var key = real?.Key ?? pair.Key;
            // The result dictionary ignores case, and the first value wins when two written keys
            // resolve to the same real key; later duplicates are dropped.
            if (!resolved.ContainsKey(key)) resolved[key] = pair.Value;
        }
        return resolved;
    }

    private static string Shown(ToolSettingsView view, string key, string value)
    {
        // Matches keys exactly, which works because the values were already canonicalised; unknown
        // keys are shown as written, without label or unit.
        var setting = view.Settings.FirstOrDefault(s => s.Key == key);
        if (setting is null) return $"{key}: {value}";
        // A unit is appended only to number or integer settings that have one, e.g. Label "Bar
        // spacing", value 200, unit mm gives "Bar spacing: 200 mm".
        var unit = (setting.Kind is "number" or "integer") && !string.IsNullOrEmpty(setting.Unit) ? $" {setting.Unit}" : "";
        return $"{setting.Label}: {value}{unit}";
    }

    /// <summary>
    /// Equal if the texts match ignoring case, or if both parse as invariant-culture numbers within
    /// 1e-8, so "0.50" equals "0.5"; "1,5" does not parse with these styles and is only compared as
    /// text.
    /// </summary>
    private static bool SameSetting(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase) ||
        double.TryParse(first, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a) &&
        double.TryParse(second, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b) &&
        Math.Abs(a - b) < 0.00000001;

    /// <summary>
    /// Explicit values in the call always win; the stored draft is used only when none are
    /// supplied.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> ResolveSettingsAsync(JsonObject args, CancellationToken cancel)
    {
        var supplied = Values(args);
        if (supplied.Count > 0) return supplied;
        var tool = args["tool_id"]!.GetValue<string>();
        // With no draft for this tool the empty supplied set is returned, leaving the caller to
        // handle it.
        if (!_suggestedSettings.TryGetValue(tool, out var draft)) return supplied;
        // Drafts older than 30 minutes are rejected with an exception rather than silently reused.
        if (DateTimeOffset.UtcNow - draft.Created > TimeSpan.FromMinutes(30))
            throw new InvalidOperationException("The recommendation expired. Read the tool and recommend explicit values again; do not substitute defaults.");
        // Reuse needs the tool open and available now, even if it was closed when the suggestion
        // was made.
        var current = await ((ICompanionToolSettings)HostInspection!).ReadAsync(tool, cancel);
        if (current is null || !current.Open || current.Unavailable is not null)
            throw new InvalidOperationException("Open the tool before reusing its recommended settings.");
        // The edited-field check runs only when a baseline exists, that is when the window was
        // open at suggestion time.
        foreach (var pair in draft.Baseline.Count > 0 ? draft.Values : Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var now = current.Settings.FirstOrDefault(s => s.Key == pair.Key)?.Value;
            // Each recommended field must still exist and hold either the recommended or the
            // baseline value. For example, with baseline 200 and recommended 150, a current 200 or
            // 150 passes, but 175 means the user edited it.
            if (now is null || (!SameSetting(now, pair.Value)
                && (!draft.Baseline.TryGetValue(pair.Key, out var before) || !SameSetting(now, before))))
                throw new InvalidOperationException("The recommended fields were edited since the recommendation. Read the current values before preparing a new plan.");
        }
        // Refreshes only the context; Created stays the same, so reuse does not extend the
        // 30-minute window.
        _suggestedSettings[tool] = draft with { Context = current.Context };
        // The original draft values are returned, not the current window values.
        return draft.Values;
    }

}
