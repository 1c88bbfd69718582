namespace Tortabex;

/// <summary>The pattern generator's keyed messages (English); an unknown key comes back as itself.</summary>
internal static class Text
{
    private static readonly Dictionary<string, string> Messages = new(StringComparer.Ordinal)
    {
        ["PatternReport.Performance"] = "; the surface route was used after the full run failed",
        ["PatternReport.LowDetail"] = "; generated at low detail",
        ["PatternReport.FamiliesEmbeddedGeneric"] = "; some pieces could not use their family and were written as generic shapes",
        ["PatternReport.MaterialsEmpty"] = "; some pieces were written without their material",
        ["PatternOutput.ChildOpenFailed"] = "A pattern piece could not be written: its sub-transaction did not start.",
        ["Err.PatternChildWriteCommit"] = "A pattern piece could not be written: its sub-transaction did not commit.",
        ["PatternOutput.PreviousReferenceDetached"] = "A previous pattern element was changed by hand, so it was kept and detached from the pattern.",
        ["PatternOutput.PreviousReferenceNotRemoved"] = "The previous pattern output could not be removed without deleting other elements.",
        ["Err.PatternRefStale"] = "The selected face no longer exists; select the face again.",
        ["Err.NativeDrawingRequiresPlanarFace"] = "A drawn (model line) pattern needs a flat face.",
        ["Err.NoPatternPiecesGenerated"] = "No pattern pieces were generated for this face.",
        ["Err.TransactionCommitFailed"] = "The pattern could not be committed to the model.",
        ["PatternDialog.NotePerformanceWithReason"] = "The full pattern run failed, so the faster surface route was used: ",
        ["Err.RerunOutputIncompleteKept"] = "Some pieces failed, so the previous pattern output was kept.",
        ["msg_pattern_error_generation"] = "The pattern could not be generated",
        ["msg_pattern_error_face_invalid"] = "The selected face can't carry a pattern.",
        ["msg_pattern_error_holecreate"] = "The pattern holes could not be cut.",
    };

    internal static string Get(string key) => Messages.TryGetValue(key, out var text) ? text : key;
}
