namespace PetCompanion.Core.Chat;

/// <summary>The kind of aid a reply offers. New kinds should be added only with
/// real host controls — any future kind rejected by <see cref="CompanionActions.IsValid"/>
/// and by <see cref="CompanionActions.Resolve"/>.</summary>
public enum CompanionActionKind
{
    /// <summary>
    /// Account, PurchasePage and Support open fixed pages only; Destination maps PurchasePage ids
    /// to reviewed URLs and never to a model-supplied one.
    /// </summary>
    Account,        // Open Revit Account — local licence status and recovery
    PurchasePage,   // Open Tortabex Marketplace — website licence, Pixies
    Settings,       // Open PetCompanion Settings
    InspectAccess,  // Retry the access diagnosis
    InspectSelection, // Read selected element data once
    SelectElements,   // Revit selects the captured elements
    FeatureSuggestion, // Fixed one-way feature request prefill; never submits automatically
    History,        // Show saved chats
    Support,        // Open Tortabex support recovery page
    /// <summary>
    /// ApplyToolSettings and RunPlan carry only host-minted ids that Resolve checks for shape; the
    /// kind itself grants no commit.
    /// </summary>
    ApplyToolSettings, // Create an undoable settings proposal; never commit it
    Documentation,  // Show curated tool instructions
    ShowRibbon,     // Reveal a known tool button
    OpenTool,       // Click a known ribbon button
    CloseTool,      // Click a known tool's own close control
    Tour,           // Run a bounded, read-only walkthrough
    HoverNarration, // Explain the tool under the mouse, bounded to this drawing
    RunPlan,        // Execute a host-owned, previewed plan
    RevertRun,      // Restore one completed preview run
    Capability,
    /// <summary>
    /// CloudRetry is shared by three buttons (cloud-retry, cloud-send, local-retry); the action id,
    /// not the kind, tells them apart.
    /// </summary>
    CloudRetry,     // Re-ask ONE question with Cloud AI; the button is consent
    SetScope,       // Selection / active view / named categories — persisted on the device
    SaveRule,       // Propose a new reference-only drawing rule; never commits without Save
    CompleteActionGate = Capability,
    Undo = RevertRun,
    ContactSupport = Support,
    EnableHoverNarration = HoverNarration,
    OpenAccount = Account,
    OpenHistory = History,
    OpenSettings = Settings,
    OpenToolSettings = ApplyToolSettings,
    OpenUrl = PurchasePage,
    RetryWithCloud = CloudRetry,
    SendSuggestion = FeatureSuggestion,
    ShowRepresentation = Documentation,
    ShowTool = ShowRibbon,
    TourTool = Tour
}
