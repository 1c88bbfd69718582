namespace Tortabex.Bim;

/// <summary>
/// The relation store's fixed texts: its Extensible Storage schema and field names, the settings
/// wire format, the state and rule values, its transaction names and its messages.
/// </summary>
internal static class TortabexLang
{
    public const string Empty = "";
    public const string GuidFormat = "N";

    // Extensible Storage schema of a relation record.
    public const string RelationSchemaGuid = "A2B54E3E-2E9A-4F9C-9F0A-1E1B0E9C2B44";
    public const string RelationSchemaName = "PixyRelation";
    public const string RelationSchemaDoc = "Relation between Pixy output and the source it was generated on.";
    public const string BimVendorId = "TORTABEX";
    public const string RelationIdField = "RelationId";
    public const string RelationToolField = "Tool";
    public const string RelationSourceIdField = "SourceUniqueId";
    public const string RelationFaceStableField = "FaceStable";
    public const string RelationFaceKeyField = "FaceKey";
    public const string RelationGeneratedField = "Generated";
    public const string RelationSettingsField = "Settings";
    public const string RelationStateField = "State";
    public const string RelationRuleField = "Rule";
    public const string RelationUpdatedField = "Updated";
    public const string RelationFingerprintField = "SourceFingerprint";
    public const string RelationNoteField = "Note";
    public const string PatternVersionField = "Version";

    // Settings wire format: key=value lines; RelationRecord.Decode turns the escaped newline back.
    public const string LineDelim = "\n";
    public const string LineDelimWire = @"\n";
    public const string OrderedListSepWire = ";";
    public const string MaterialIdWireKey = "MaterialId";
    /// <summary>PatternOptions properties tied to the old source element, never stored.</summary>
    public const string RelationSimpleExcludedA = "WallId";
    public const string RelationSimpleExcludedB = "LastWallId";
    public const string RelationAreaScaleFormat = "R";
    public const string RelationUpdatedFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>Face area, edge count, then the bounding box corners.</summary>
    public const string RelationFingerprintFormat = "{0:F6}|{1}|{2:F4},{3:F4},{4:F4}|{5:F4},{6:F4},{7:F4}";

    public const string RelationStateOk = "ok";
    public const string RelationStateStale = "stale";
    public const string RelationStateMissing = "missing";
    public const string RelationRuleAuto = "auto";
    public const string RelationRuleAlwaysAuto = "always";

    // Transaction names; every relation transaction starts with RelationTransactionNameLogged.
    public const string RelationTransactionNameLogged = "Pixy relation";
    public const string RelationStateTransactionPrefix = "Pixy relation state: ";
    public const string RelationRuleTransactionName = "Pixy relation rule";
    public const string RelationDeleteTransactionContext = "Pixy relation delete";
    /// <summary>The Pattern Generator's removal of its last run (PixyExecution names it so).</summary>
    public const string UndoLastPatternTransactionName = "Removed Pattern Generator placements";
    public const string RemoveRegenerationTransactionName = "Removed Regenerate Tortabex Pattern placements";

    // Messages.
    public const string RelationWriteFailed = "The relation could not be saved.";
    public const string RelationSourceMissing = "The source element is missing.";
    public const string RelationFaceMissing = "The source face is missing.";
    public const string RelationSourceChanged = "The source has changed.";
    public const string RelationUnknownSource = "(unknown source)";
    public const string RelationNotPatternTool = "Only Pattern Generator relations can be regenerated.";
    public const string RelationAlreadyMissing = "The source of this relation is missing.";
    public const string RelationDocumentBusy = "The document is busy; try again.";
    public const string RelationMissingSuffix = " The relation is marked missing.";
    public const string RelationBlocked = "Pattern Generator is blocked.";
    public const string RelationNotAllowed = "Pattern Generator is not licensed.";
    public const string RelationPatternLicenseFailed = "The Pattern Generator licence check failed.";
    public const string RelationMaterialMissing = "The stored material no longer exists.";
    public const string RelationNothingGenerated = "Regeneration produced no elements; the previous output was kept.";
    public const string RelationCommitFailed = "The relation update could not be committed.";
    public const string RelationRunCommitFailed = "The regeneration could not be committed.";
    public const string RelationAssimilateFailed = "The regeneration could not be finished.";
    public const string RelationRegeneratedPrefix = "Regenerated: ";
    public const string RelationNoteSuffix = " element(s). ";
    public const string RelationRegenerateFailedPrefix = "Regeneration failed: ";
    public const string RelationRegenerateFailedSuffix = "";
}
