namespace Tortabex;

/// <summary>Fixed parts of the names PatternFamilyOutput gives its families, types and parameters.</summary>
internal static class PatternTuning
{
    public const string MaterialParameterSuffix = " Material";
    public const string SignatureSeparator = "|";
    public const string FamilyCounterSeparator = "_";
}

/// <summary>The roles pattern pieces are written under.</summary>
internal static class PieceRoles
{
    public const string Panel = "pixy_pattern_panel";
}

/// <summary>PatternFamilyOutput's file names, transaction names and messages.</summary>
internal static class Texts
{
    public const string Repeated = "Repeated pattern pieces could not be compared: ";
    public const string TransactionStart = "The family placement could not start its sub-transaction.";
    public const string MaterialNotApplied = "The material could not be set on the family instance.";
    public const string WrongGeometry = "The family instance does not reproduce the piece's geometry.";
    public const string TransactionCommit = "The family placement could not be committed.";
    public const string FamilyRejected = "A pattern piece was written as a generic shape instead of a family: ";
    public const string MetricGeneric = "Metric Generic Model.rft";
    public const string MetricGenericLine = "Metric Generic Model line based.rft";
    public const string RftPattern = "*.rft";
    public const string TemplateNotFound = "No generic model family template was found.";
    public const string TempFolder = "pixy-pattern-";
    public const string RfaExtension = ".rfa";
    public const string BuildFamily = "Build pattern family";
    public const string FamilyType = "Pattern piece";
    public const string FamilyTransactionCommit = "The pattern family could not be committed.";
    public const string FamilyNotLoaded = "The pattern family could not be loaded into the project.";
}
