/*
 * Runs a menu-driven help conversation as a state machine over a private Screen value plus a few
 * remembered ids (group, tool, other tool, walk-through, workflow, tour group). A caller opens it
 * with Open or OpenResume, then feeds each picked choice id to Choose, which updates the state,
 * builds the next HelpPrompt through one of the *Prompt builders and returns a HelpStep that may
 * also ask the host to act (show a tool, start a tour, open settings or chat). Every prompt shown
 * is stored in Current through Show, so choices that change nothing can hand it back unchanged.
 * Long lists go through Paged, which shares one page counter across every list screen, and GoBack
 * maps each screen to its parent. Preference changes and walk-through progress are announced
 * through PreferencesChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Config;
using PetCompanion.Core.Guidance;

namespace PetCompanion.Core.Help;

/// <summary>
/// A walk-through of the tools, kept as a small state machine that needs nothing beyond the catalogue,
/// the guidance and the preferences.
///
/// One tool is one place rather than two: the description and the thing that shows where it is are the
/// same entry, and the row is only offered when there is something to point at.
///
/// Choices carry an id rather than the label text, so "Yes" in one place is never mistaken for it in
/// another.
/// </summary>
public sealed class HelpSession
{
    private const string IdFind = "find";
    private const string IdTeach = "teach";
    private const string IdSettings = "settings";
    private const string IdDismiss = "dismiss";
    private const string IdChat = "chat";
    /// <summary>
    /// Public so a host can build or recognise the same choice; Choose has no case for this id or
    /// the two below, so passing one in returns the current prompt with no action.
    /// </summary>
    public const string IdBreak = "break:play";
    public const string IdMute = "icon:mute";
    public const string IdIconSettings = "icon:settings";
    private const string IdBack = "back";
    private const string IdMore = "more";
    private const string IdDetails = "details";
    private const string IdShowWhere = "showwhere";
    private const string IdLearn = "learn";
    private const string IdLearnMore = "learnmore";
    private const string IdTourAll = "tourall";
    private const string IdTourPick = "tourpick";
    private const string IdTutorials = "tutorials";
    private const string IdWorkflows = "workflows";
    private const string IdTour = "tour";
    private const string IdToolMore = "toolmore";
    private const string IdWalkThrough = "walkthrough";
    private const string IdCompare = "compare";
    private const string IdPrereq = "prereq";
    private const string IdStart = "start";
    private const string IdAdvance = "advance";
    private const string IdExit = "exitlesson";
    /// <summary>
    /// Prefixed ids carry an argument after the prefix, e.g. "tool:" followed by a tool id. No
    /// prefix here is the start of another, so the order in which Choose tests them does not change
    /// which one matches.
    /// </summary>
    private const string CategoryPrefix = "cat:";
    private const string ToolPrefix = "tool:";
    private const string TutorialPrefix = "lesson:";
    private const string WorkflowPrefix = "flow:";
    private const string ComparePrefix = "vs:";
    private const string TourCategoryPrefix = "tourcat:";
    private const string TourGroupPrefix = "tourgrp:";
    private const string TourOnePrefix = "tourone:";
    private readonly ToolCatalog _catalog;
    private readonly PetPreferences _preferences;
    private readonly GuidanceCatalog _guidance;
    private readonly TutorialRunner _tutorials;
    /// <summary>
    /// Closed is the only state in which Choose refuses input; Open moves it to Root.
    /// </summary>
    private Screen _screen = Screen.Closed;
    /// <summary>
    /// The group chosen on the category list; GoBack from a tool returns to this group's list when
    /// it is set.
    /// </summary>
    private string? _category;
    private string? _toolId;
    private string? _otherToolId;
    private string? _tutorialId;
    private string? _workflowId;
    /// <summary>
    /// Null means the tour picker is at group level; set, it lists that group's tools.
    /// </summary>
    private string? _tourCategory;
    /// <summary>
    /// One page counter shared by every paged list; each move to a new list screen resets it to 0,
    /// and Paged also resets it when it is past the last page.
    /// </summary>
    private int _page;
    /// <summary>
    /// True once "Tell me more" was picked for the current tool; picking a tool resets it, and Back
    /// first clears it before leaving the tool.
    /// </summary>
    private bool _showingDetails;
    /// <summary>
    /// Host-supplied check for whether a tool can be pointed at on screen; null means pointing is
    /// never offered.
    /// </summary>
    private readonly Func<ToolEntry, bool>? _canShowWhere;
    /// <summary>
    /// Optional opener for the root prompt, asked each time the root is built.
    /// </summary>
    private readonly Func<string>? _greeting;

    public HelpSession(ToolCatalog catalog, PetPreferences preferences,
        Func<ToolEntry, bool>? canShowWhere = null, GuidanceCatalog? guidance = null, Func<string>? greeting = null)
    {
        _greeting = greeting;
        _catalog = catalog;
        _preferences = preferences;
        _canShowWhere = canShowWhere;
        // Falls back to GuidanceCatalog.Empty, so the guidance calls below never meet a null
        // catalogue.
        _guidance = guidance ?? GuidanceCatalog.Empty;
        _tutorials = new TutorialRunner(preferences);
        // Recorded the moment it is reached, so a timed-out walk-through resumes where it stopped in the
        // document rather than back at the start. One handler for every way this session is built.
        _tutorials.ProgressChanged += () => PreferencesChanged?.Invoke();
    }

    public TutorialRunner Tutorials => _tutorials;

    public event Action? PreferencesChanged;

    public event Action? TutorialCompleted;

    public HelpPrompt? Current { get; private set; }

    public bool IsOpen => _screen != Screen.Closed;

    /// <summary>
    /// Resets screen, group, tool, page and details, but leaves the walk-through, workflow,
    /// comparison and tour-group ids as they were. A non-blank greeting passed here replaces the
    /// text after RootPrompt is built, so it takes precedence over the constructor's greeting
    /// function.
    /// </summary>
    public HelpPrompt Open(string? greeting = null)
    {
        _screen = Screen.Root;
        _category = null;
        _toolId = null;
        _page = 0;
        _showingDetails = false;
        var prompt = RootPrompt();
        if (!string.IsNullOrWhiteSpace(greeting)) prompt = prompt with { Text = greeting };
        return Show(prompt);
    }

    /// Opens straight onto the walk-through that was left part-way, if there is one.
    public HelpPrompt OpenResume(string? greeting = null)
    {
        // With nothing part-way done this behaves exactly like Open.
        var tutorial = _tutorials.Resumable(_guidance);
        if (tutorial is null) return Open(greeting);
        // Called for its reset only; its prompt is replaced by the intro prompt shown next.
        Open(greeting);
        _tutorialId = tutorial.Id;
        _screen = Screen.TutorialIntro;
        return Show(TutorialIntroPrompt());
    }

    public void Close()
    {
        // Clearing Current means a later Choose on a closed session returns a null prompt.
        _screen = Screen.Closed;
        Current = null;
    }

    /// <summary>
    /// Exact ids are matched first in the switch; anything left is tested against the prefixes, and
    /// an unknown id returns the current prompt with no action.
    /// </summary>
    public HelpStep Choose(string choiceId)
    {
        if (_screen == Screen.Closed) return new HelpStep(null, HelpAction.None);
        // Blank input is ignored rather than treated as a choice, and the screen stays as it is.
        if (string.IsNullOrWhiteSpace(choiceId)) return new HelpStep(Current, HelpAction.None);

        switch (choiceId)
        {
            case IdDismiss:
                Close();
                return new HelpStep(null, HelpAction.Dismiss);
            // Settings and chat both close the session before the host opens them, so IsOpen is
            // already false when the caller handles the action.
            case IdSettings:
                Close();
                return new HelpStep(null, HelpAction.OpenSettings);
            case IdChat:
                Close();
                return new HelpStep(null, HelpAction.OpenChat);
            case IdFind:
            case IdTour:
            case IdTeach:
                // All three land on the list of groups; only finding asks the plain question.
                _screen = Screen.Categories;
                _page = 0;
                // Only IdFind gives teaching false; IdTour and IdTeach get the walk-through
                // wording.
                return new HelpStep(Show(CategoriesPrompt(choiceId != IdFind)), HelpAction.None);
            case IdLearn:
                _screen = Screen.Learn;
                return new HelpStep(Show(LearnPrompt()), HelpAction.None);
            case IdLearnMore:
                _screen = Screen.LearnMore;
                return new HelpStep(Show(LearnMorePrompt()), HelpAction.None);
            case IdTourAll:
                // StartTour closes the session, so the host receives every catalogue tool id in
                // catalogue order and runs the tour itself.
                return StartTour(_catalog.Tools.Select(t => t.Id).ToList(), "All Pixy tools");
            case IdTourPick:
                _screen = Screen.TourPick;
                _tourCategory = null;
                _page = 0;
                return new HelpStep(Show(TourPickPrompt()), HelpAction.None);
            case IdTutorials:
                _screen = Screen.Tutorials;
                _page = 0;
                return new HelpStep(Show(TutorialsPrompt()), HelpAction.None);
            case IdWorkflows:
                _screen = Screen.Workflows;
                _page = 0;
                return new HelpStep(Show(WorkflowsPrompt()), HelpAction.None);
            case IdToolMore:
                _screen = Screen.ToolMore;
                _page = 0;
                return new HelpStep(Show(ToolMorePrompt()), HelpAction.None);
            case IdCompare:
                _screen = Screen.CompareWith;
                _page = 0;
                return new HelpStep(Show(CompareWithPrompt()), HelpAction.None);
            case IdPrereq:
                _screen = Screen.Prerequisites;
                return new HelpStep(Show(PrerequisitesPrompt()), HelpAction.None);
            case IdWalkThrough:
                // Uses the first walk-through listed for the current tool; with no tool set, the
                // empty id is looked up instead, and an empty result keeps the screen unchanged.
                var candidates = _guidance.TutorialsFor(_toolId ?? "");
                if (candidates.Count == 0) return new HelpStep(Current, HelpAction.None);
                _tutorialId = candidates[0].Id;
                _screen = Screen.TutorialIntro;
                return new HelpStep(Show(TutorialIntroPrompt()), HelpAction.None);
            case IdStart:
                var tutorial = _guidance.FindTutorial(_tutorialId);
                // A walk-through id that no longer resolves leaves the screen unchanged instead of
                // starting nothing.
                if (tutorial is null) return new HelpStep(Current, HelpAction.None);
                _tutorials.Start(tutorial);
                _screen = Screen.TutorialStep;
                return StepWithPointer();
            case IdAdvance:
                // A null from Next means the last step has passed; the screen is set to the list
                // so Back from the finished prompt goes to LearnMore.
                if (_tutorials.Next() is null)
                {
                    _screen = Screen.Tutorials;
                    _page = 0;
                    TutorialCompleted?.Invoke();
                    return new HelpStep(Show(FinishedPrompt()), HelpAction.None);
                }
                return StepWithPointer();
            case IdExit:
                // Pausing keeps the position so the list can later label this walk-through
                // "(resume)".
                _tutorials.Pause();
                _screen = Screen.Tutorials;
                _page = 0;
                return new HelpStep(Show(TutorialsPrompt()), HelpAction.None);
            case IdMore:
                // The page is bumped before rebuilding; Paged wraps it to 0 past the last page, so
                // More cycles round, e.g. with 3 pages going 0, 1, 2, 0.
                _page++;
                return new HelpStep(Show(CurrentListPrompt()), HelpAction.None);
            case IdBack:
                return new HelpStep(Show(GoBack()), HelpAction.None);
            case IdDetails:
                _showingDetails = true;
                // Asking for details counts as the tool having been explained, once per tool.
                MarkExplained(_toolId);
                return new HelpStep(Show(ToolPrompt()), HelpAction.None);
            case IdShowWhere:
                MarkExplained(_toolId);
                // The prompt and screen stay as they are; only the action asks the host to point
                // at the tool.
                return new HelpStep(Current, HelpAction.ShowTool, _toolId);
        }

        if (choiceId.StartsWith(CategoryPrefix, StringComparison.Ordinal))
        {
            _category = choiceId[CategoryPrefix.Length..];
            _screen = Screen.CategoryTools;
            _page = 0;
            return new HelpStep(Show(CategoryToolsPrompt()), HelpAction.None);
        }

        if (choiceId.StartsWith(ToolPrefix, StringComparison.Ordinal))
        {
            // Any tool id is accepted here; ToolPrompt reports an unknown one, and NoteRecent
            // records only ids the catalogue knows.
            _toolId = choiceId[ToolPrefix.Length..];
            _screen = Screen.Tool;
            _showingDetails = false;
            NoteRecent(_toolId);
            return new HelpStep(Show(ToolPrompt()), HelpAction.None);
        }

        if (choiceId.StartsWith(TutorialPrefix, StringComparison.Ordinal))
        {
            _tutorialId = choiceId[TutorialPrefix.Length..];
            _screen = Screen.TutorialIntro;
            return new HelpStep(Show(TutorialIntroPrompt()), HelpAction.None);
        }

        if (choiceId.StartsWith(WorkflowPrefix, StringComparison.Ordinal))
        {
            _workflowId = choiceId[WorkflowPrefix.Length..];
            _screen = Screen.Workflow;
            return new HelpStep(Show(WorkflowPrompt()), HelpAction.None);
        }

        if (choiceId.StartsWith(TourCategoryPrefix, StringComparison.Ordinal))
        {
            // Stays on the TourPick screen and only moves it from group level to that group's
            // tools.
            _tourCategory = choiceId[TourCategoryPrefix.Length..];
            _page = 0;
            return new HelpStep(Show(TourPickPrompt()), HelpAction.None);
        }

        if (choiceId.StartsWith(TourGroupPrefix, StringComparison.Ordinal))
        {
            var category = choiceId[TourGroupPrefix.Length..];
            // The group name doubles as the tour title.
            return StartTour(_catalog.InCategory(category).Select(t => t.Id).ToList(), category);
        }

        if (choiceId.StartsWith(TourOnePrefix, StringComparison.Ordinal))
        {
            // An unknown tool leaves the picker showing; a known one starts a tour of that single
            // tool under its display name.
            var tool = _catalog.Find(choiceId[TourOnePrefix.Length..]);
            return tool is null
                ? new HelpStep(Current, HelpAction.None)
                : StartTour(new[] { tool.Id }, tool.Name);
        }

        if (choiceId.StartsWith(ComparePrefix, StringComparison.Ordinal))
        {
            // The first tool of the comparison stays in _toolId; this is the second one.
            _otherToolId = choiceId[ComparePrefix.Length..];
            _screen = Screen.Comparison;
            return new HelpStep(Show(ComparisonPrompt()), HelpAction.None);
        }

        return new HelpStep(Current, HelpAction.None);
    }

    /// Shows the current step and, where it names a tool that can be pointed at, asks for that tool to
    /// be shown alongside.
    HelpStep StepWithPointer()
    {
        var prompt = Show(TutorialStepPrompt());
        var id = _tutorials.Step?.ToolId;
        if (id is null) return new HelpStep(prompt, HelpAction.None);
        var tool = _catalog.Find(id);
        return tool is null || !CanShowWhere(tool)
            ? new HelpStep(prompt, HelpAction.None)
            : new HelpStep(prompt, HelpAction.ShowTool, tool.Id);
    }

    /// <summary>The tool in use right now, left out of the recent tools.</summary>
    public string? ActiveToolId { get; set; }

    HelpPrompt RootPrompt()
    {
        // With no tools loaded, the only ways out are settings or dismissing.
        if (_catalog.IsEmpty)
        {
            return new HelpPrompt("I can't read my tool list, so I can't help with tools right now.",
                new[] { new HelpChoice(IdSettings, "Settings"), new HelpChoice(IdDismiss, "Not now") });
        }

        var opener = _greeting?.Invoke() ?? "What can I help with?";
        return new HelpPrompt(opener, new[]
        {
            new HelpChoice(IdLearn, "Learn Pixy"),
            new HelpChoice(IdBreak, "Take a break"),
        }) { ShowsAskBox = true, ShowsIcons = true };
    }

    HelpStep StartTour(IReadOnlyList<string> toolIds, string title)
    {
        Close();
        // The session is closed first, so the returned step carries no prompt and the host runs
        // the tour from TourTools and TourTitle.
        return new HelpStep(null, HelpAction.StartTour) { TourTools = toolIds, TourTitle = title };
    }

    IReadOnlyList<ToolEntry> Recents()
        => _preferences.RecentTools
            .Where(id => !string.Equals(id, ActiveToolId, StringComparison.OrdinalIgnoreCase))
            .Select(_catalog.Find)
            .OfType<ToolEntry>()
            .ToList();

    HelpPrompt LearnPrompt()
    {
        return new HelpPrompt("Shall I take you through the tools?",
            new[]
            {
                new HelpChoice(IdTourAll, "All Pixy tools"),
                new HelpChoice(IdTourPick, "Just some of them"),
                new HelpChoice(IdLearnMore, "Something else"),
                new HelpChoice(IdBack, "Back"),
            });
    }

    HelpPrompt LearnMorePrompt()
    {
        var rows = new List<HelpChoice>();
        // Rows for walk-throughs and workflows appear only when guidance has some; with neither,
        // only the group list and Back remain.
        if (_guidance.Tutorials.Count > 0) rows.Add(new HelpChoice(IdTutorials, "Walk me through something"));
        if (_guidance.Workflows.Count > 0) rows.Add(new HelpChoice(IdWorkflows, "What order to use tools in"));
        rows.Add(new HelpChoice(IdTour, "Just list the groups"));
        rows.Add(new HelpChoice(IdBack, "Back"));
        return new HelpPrompt("How would you like to learn?", rows);
    }

    HelpPrompt TourPickPrompt()
    {
        if (_tourCategory is null)
        {
            return Paged("Which group shall we go through?",
                _catalog.Categories.Select(c => new HelpChoice(TourCategoryPrefix + c, $"{c} ({_catalog.InCategory(c).Count})")).ToList(),
                includeBack: true);
        }

        // The "All of" row comes first, so it is always on page one of the paged list.
        var rows = new List<HelpChoice> { new(TourGroupPrefix + _tourCategory, "All of " + _tourCategory) };
        rows.AddRange(_catalog.InCategory(_tourCategory).Select(t => new HelpChoice(TourOnePrefix + t.Id, t.Name)));
        return Paged(_tourCategory + ": all of it, or just one?", rows, includeBack: true);
    }

    HelpPrompt TutorialsPrompt()
    {
        var resumable = _tutorials.Resumable(_guidance);
        var rows = new List<HelpChoice>();
        foreach (var tutorial in _guidance.Tutorials)
        {
            var label = tutorial.Title;
            // A resumable walk-through is marked "(resume)" even if it was also completed before;
            // the check mark is only for the others.
            if (tutorial == resumable) label += " (resume)";
            else if (_tutorials.IsCompleted(tutorial.Id)) label += " \u2713";
            rows.Add(new HelpChoice(TutorialPrefix + tutorial.Id, label));
        }
        return Paged("Which one?", rows, includeBack: true);
    }

    HelpPrompt TutorialIntroPrompt()
    {
        var tutorial = _guidance.FindTutorial(_tutorialId);
        // Covers an id that no longer resolves, such as one restored from a previous session.
        if (tutorial is null) return new HelpPrompt("That walk-through is gone.", new[] { new HelpChoice(IdBack, "Back") });
        // Compared by reference with the resumable walk-through, which decides between "Carry on"
        // and "Start".
        var resuming = tutorial == _tutorials.Resumable(_guidance);
        return new HelpPrompt($"{tutorial.Title}. {tutorial.Summary} {tutorial.Steps.Count} steps, and you set the pace.",
            new[]
            {
                new HelpChoice(IdStart, resuming ? "Carry on" : "Start"),
                new HelpChoice(IdBack, "Back"),
            });
    }

    HelpPrompt TutorialStepPrompt()
    {
        var step = _tutorials.Step;
        // Reached when the runner has no current step; this shows the finished prompt itself, and
        // the caller then shows it again.
        if (step is null) return Show(FinishedPrompt());

        var rows = new List<HelpChoice> { new(IdAdvance, step.Advance) };
        // Not offered on the first step; Back here is handled by GoBack, which pauses and returns
        // to the walk-through list.
        if (!_tutorials.IsFirstStep) rows.Add(new HelpChoice(IdBack, "Back a step"));
        rows.Add(new HelpChoice(IdExit, "Stop for now"));
        // Position is prefixed to the instruction, followed by ". ".
        return new HelpPrompt(_tutorials.Position + ". " + step.Instruction, rows);
    }

    HelpPrompt FinishedPrompt()
        => new("That's the lot. Ask me any time.", new[] { new HelpChoice(IdBack, "Back") });

    HelpPrompt WorkflowsPrompt()
        => Paged("Which job?",
            _guidance.Workflows.Select(w => new HelpChoice(WorkflowPrefix + w.Id, w.Title)).ToList(),
            includeBack: true);

    HelpPrompt WorkflowPrompt()
    {
        var workflow = _guidance.FindWorkflow(_workflowId);
        if (workflow is null) return new HelpPrompt("That one's gone.", new[] { new HelpChoice(IdBack, "Back") });
        // Numbers are only taken by steps whose tool the catalogue knows, so with steps for A, an
        // unknown id and C the text reads "1. A — … 2. C — …".
        var paragraphs = new List<string> { ToolEntry.Sentence(workflow.Summary) };
        var number = 1;
        foreach (var step in workflow.Steps)
        {
            var tool = _catalog.Find(step.ToolId);
            if (tool is not null) paragraphs.Add($"{number++}. {tool.Name} — {ToolEntry.Sentence(step.Why)}");
        }
        paragraphs.Add("You run the steps yourself; I'll point at any of them if you ask.");
        // At most the first three known tools get a "tool:" row, and this list is not paged, so a
        // longer workflow offers only those three.
        var rows = workflow.Steps.Select(s => _catalog.Find(s.ToolId)).OfType<ToolEntry>().Take(3)
            .Select(t => new HelpChoice(ToolPrefix + t.Id, t.Name)).ToList();
        rows.Add(new HelpChoice(IdBack, "Back"));
        return new HelpPrompt(string.Join(" ", paragraphs), rows);
    }

    HelpPrompt ToolMorePrompt()
    {
        var tool = _catalog.Find(_toolId);
        if (tool is null) return new HelpPrompt("I don't know that tool.", new[] { new HelpChoice(IdBack, "Back") });
        var rows = new List<HelpChoice>();
        // Each extra row is offered only when there is content behind it; the prerequisites row is
        // always there.
        if (_guidance.TutorialsFor(tool.Id).Count > 0) rows.Add(new HelpChoice(IdWalkThrough, "Walk me through it"));
        if (ToolComparison.CandidatesFor(tool, _catalog).Count > 0) rows.Add(new HelpChoice(IdCompare, "Compare with another"));
        rows.Add(new HelpChoice(IdPrereq, "What if it doesn't work?"));
        return Paged(tool.Name, rows, includeBack: true);
    }

    HelpPrompt CompareWithPrompt()
    {
        var tool = _catalog.Find(_toolId);
        if (tool is null) return new HelpPrompt("I don't know that tool.", new[] { new HelpChoice(IdBack, "Back") });
        // Offers the same candidate list that decided whether the "Compare with another" row
        // appeared.
        return Paged("Compare " + tool.Name + " with which one?",
            ToolComparison.CandidatesFor(tool, _catalog).Select(t => new HelpChoice(ComparePrefix + t.Id, t.Name)).ToList(),
            includeBack: true);
    }

    HelpPrompt ComparisonPrompt()
    {
        var a = _catalog.Find(_toolId);
        var b = _catalog.Find(_otherToolId);
        // Both the current tool and the picked one must still resolve before ToolComparison
        // describes them.
        if (a is null || b is null) return new HelpPrompt("I can't compare those.", new[] { new HelpChoice(IdBack, "Back") });
        return new HelpPrompt(ToolComparison.Describe(a, b), new[] { new HelpChoice(IdBack, "Back") });
    }

    HelpPrompt PrerequisitesPrompt()
    {
        var tool = _catalog.Find(_toolId);
        if (tool is null) return new HelpPrompt("I don't know that tool.", new[] { new HelpChoice(IdBack, "Back") });
        var paragraphs = new List<string>();
        var requirements = tool.RequirementsSentence();
        // With no requirements sentence a fixed fallback is used, so the text never depends on an
        // empty value.
        paragraphs.Add(requirements ?? "I haven't been able to confirm what this one needs before it runs.");
        paragraphs.Add("Those are the things I can actually check.");
        paragraphs.Add("I don't have a list of this tool's error messages, so I won't guess at what went wrong — Support is in Pixy › Manage and can see the detail.");
        var rows = new List<HelpChoice>();
        // The Support row uses the plain "tool:" prefix, so picking it opens the Tool screen for
        // the catalogue entry with id "support", and only if that entry exists.
        var support = _catalog.Find("support");
        if (support is not null) rows.Add(new HelpChoice(ToolPrefix + support.Id, "Show me Support"));
        rows.Add(new HelpChoice(IdBack, "Back"));
        return new HelpPrompt(string.Join(" ", paragraphs), rows);
    }

    HelpPrompt CategoriesPrompt(bool teaching)
    {
        var categories = _catalog.Categories;
        var question = teaching
            ? "Pixy has four groups of tools. Which one shall I walk you through?"
            : "Which group is it in?";
        var rows = categories.Select(c => new HelpChoice(CategoryPrefix + c, $"{c} ({_catalog.InCategory(c).Count})")).ToList();
        // Paged's default includes Back, so the group list always offers a way back.
        return Paged(question, rows);
    }

    HelpPrompt CategoryToolsPrompt()
    {
        // With no group chosen the list is empty and the single-row "Nothing in that group" prompt
        // is returned without paging.
        var tools = _category is null ? Array.Empty<ToolEntry>() : _catalog.InCategory(_category).ToArray();
        if (tools.Length == 0) return new HelpPrompt("Nothing in that group.", new[] { new HelpChoice(IdBack, "Back") });
        return Paged(_category + ": which tool?",
            tools.Select(t => new HelpChoice(ToolPrefix + t.Id, t.Name)).ToList());
    }

    HelpPrompt ToolPrompt()
    {
        var tool = _catalog.Find(_toolId);
        if (tool is null) return new HelpPrompt("I don't know that tool.", new[] { new HelpChoice(IdBack, "Back") });

        // The short form is the name plus the summary sentence; the detailed form comes from
        // DetailedText.
        var summary = _showingDetails ? DetailedText(tool) : tool.Name + ". " + ToolEntry.Sentence(tool.Summary);

        var rows = new List<HelpChoice>();
        if (CanShowWhere(tool)) rows.Add(new HelpChoice(IdShowWhere, "Show me where"));
        // "Tell me more" disappears once details are showing, and is never offered when
        // DetailedText would add nothing optional.
        if (!_showingDetails && HasMoreToSay(tool)) rows.Add(new HelpChoice(IdDetails, "Tell me more"));
        rows.Add(new HelpChoice(IdToolMore, "More"));
        rows.Add(new HelpChoice(IdBack, "Back"));
        return new HelpPrompt(summary, rows);
    }

    static string DetailedText(ToolEntry tool)
    {
        // Falls back to the summary when there are no details; the requirement and outcome
        // sentences are added only when present.
        var sentences = new List<string> { ToolEntry.Sentence(tool.Details ?? tool.Summary) };
        var requirements = tool.RequirementsSentence();
        if (requirements is not null) sentences.Add(requirements);
        var outcome = tool.OutcomeSentence();
        if (outcome is not null) sentences.Add(outcome);
        sentences.Add("Find it at " + tool.RibbonPath + ".");
        return string.Join(" ", sentences);
    }

    bool CanShowWhere(ToolEntry tool)
    {
        // Pointing is refused when the host gave no check or the preferences disallow movement,
        // before the host check is ever called.
        if (_canShowWhere is null || !_preferences.AllowsMovement) return false;
        try { return _canShowWhere(tool); }
        catch (Exception) { return false; }
    }

    static bool HasMoreToSay(ToolEntry tool)
        => tool.Details is not null || tool.RequirementsSentence() is not null || tool.OutcomeSentence() is not null;

    /// <summary>
    /// A list is offered three rows at a time: a choice prompt with eleven rows is a wall. Back and More
    /// are part of the same list, because somebody who has paged forward also has to be able to go back.
    /// </summary>
    HelpPrompt Paged(string text, IReadOnlyList<HelpChoice> all, bool includeBack = true)
    {
        const int pageSize = 3;
        // Ceiling division with a minimum of one page: 7 rows give (7 + 2) / 3 = 3 pages, and 0
        // rows still give 1 page with no More row.
        var pages = Math.Max(1, (all.Count + pageSize - 1) / pageSize);
        // Also resets a counter left over from a longer list, so a list that shrank is not shown
        // past its end.
        if (_page >= pages) _page = 0;
        var rows = all.Skip(_page * pageSize).Take(pageSize).ToList();
        // The label shows the page being viewed, e.g. on the second of three pages it reads "More
        // (2/3)".
        if (pages > 1) rows.Add(new HelpChoice(IdMore, $"More ({_page + 1}/{pages})"));
        if (includeBack) rows.Add(new HelpChoice(IdBack, "Back"));
        return new HelpPrompt(text, rows);
    }

    /// <summary>
    /// Rebuilds the list for the current screen after More; the Categories screen is always rebuilt
    /// with the plain question. Screens that are not lists fall back to the current prompt, or to
    /// the root when there is none.
    /// </summary>
    HelpPrompt CurrentListPrompt() => _screen switch
    {
        Screen.Categories => CategoriesPrompt(teaching: false),
        Screen.CategoryTools => CategoryToolsPrompt(),
        Screen.Tutorials => TutorialsPrompt(),
        Screen.Workflows => WorkflowsPrompt(),
        Screen.ToolMore => ToolMorePrompt(),
        Screen.CompareWith => CompareWithPrompt(),
        Screen.TourPick => TourPickPrompt(),
        _ => Current ?? RootPrompt(),
    };

    HelpPrompt GoBack()
    {
        switch (_screen)
        {
            case Screen.Learn:
                _screen = Screen.Root;
                return RootPrompt();
            // At group level the tour picker goes back to the Learn menu; with a group chosen, the
            // next case only clears the group.
            case Screen.TourPick when _tourCategory is null:
            case Screen.LearnMore:
                _screen = Screen.Learn;
                _page = 0;
                return LearnPrompt();
            case Screen.TourPick:
                _tourCategory = null;
                _page = 0;
                return TourPickPrompt();
            case Screen.Tutorials:
            case Screen.Workflows:
                _screen = Screen.LearnMore;
                _page = 0;
                return LearnMorePrompt();
            case Screen.TutorialIntro:
                _screen = Screen.Tutorials;
                _page = 0;
                return TutorialsPrompt();
            // Leaving a step pauses the walk-through so it can be resumed from the list.
            case Screen.TutorialStep:
                _tutorials.Pause();
                _screen = Screen.Tutorials;
                _page = 0;
                return TutorialsPrompt();
            case Screen.Workflow:
                _screen = Screen.Workflows;
                _page = 0;
                return WorkflowsPrompt();
            case Screen.Comparison:
                _screen = Screen.CompareWith;
                _page = 0;
                return CompareWithPrompt();
            case Screen.CompareWith:
            case Screen.Prerequisites:
                _screen = Screen.ToolMore;
                _page = 0;
                return ToolMorePrompt();
            case Screen.ToolMore:
                _screen = Screen.Tool;
                _page = 0;
                return ToolPrompt();
            // Back from a tool first drops the detailed view, then goes to the remembered group's
            // list if there is one, and otherwise falls to the root.
            case Screen.Tool when _showingDetails:
                _showingDetails = false;
                return ToolPrompt();
            case Screen.Tool when _category is not null:
                _screen = Screen.CategoryTools;
                return CategoryToolsPrompt();
            case Screen.CategoryTools:
                _screen = Screen.Categories;
                _category = null;
                _page = 0;
                return CategoriesPrompt(teaching: false);
            // Also covers Root, Categories and a tool opened without a group; each ends at the
            // root prompt with the page reset.
            default:
                _screen = Screen.Root;
                _page = 0;
                return RootPrompt();
        }
    }

    /// <summary>
    /// Every prompt handed out goes through here, which keeps Current in step with what the user
    /// sees.
    /// </summary>
    HelpPrompt Show(HelpPrompt prompt)
    {
        Current = prompt;
        return prompt;
    }

    void NoteRecent(string? id)
    {
        // Only ids the catalogue knows are recorded, and each one raises PreferencesChanged.
        if (id is null || _catalog.Find(id) is null) return;
        _preferences.NoteRecent(id);
        PreferencesChanged?.Invoke();
    }

    void MarkExplained(string? id)
    {
        if (id is null || _catalog.Find(id) is null) return;
        // Duplicates are found case-insensitively, and PreferencesChanged is raised only when an
        // id is actually added.
        if (_preferences.ExplainedTools.Contains(id, StringComparer.OrdinalIgnoreCase)) return;
        _preferences.ExplainedTools.Add(id);
        PreferencesChanged?.Invoke();
    }

    /// <summary>
    /// Closed is the only value for which IsOpen is false; every other value names the screen
    /// Choose and GoBack are currently on.
    /// </summary>
    enum Screen
    {
        Closed,
        Root,
        Categories,
        CategoryTools,
        Tool,
        ToolMore,
        LearnMore,
        TourPick,
        Learn,
        Tutorials,
        TutorialIntro,
        TutorialStep,
        Workflows,
        Workflow,
        CompareWith,
        Comparison,
        Prerequisites,
    }
}
