namespace Tortabex.Tools.GeometryBender;

/// <summary>Messages of the bend path and map.</summary>
internal static class Tr
{
    internal const string BenderPathSelfIntersects = "The path crosses or touches itself.";
    internal const string BenderPointNotFinite = "A path point is not a finite position.";
    internal const string BenderPathNeedsTwoPoints = "The path needs at least two distinct points.";
    internal const string BenderPathFoldback = "The path turns back on itself.";
    internal const string BenderDistanceOutOfRange = "The distance lies outside the path.";
    internal const string BenderNonFiniteSettings = "A bend setting or the source frame is not a finite number.";
    internal const string BenderDegenerateSettings = "The bend settings leave nothing to bend: check the range, scales and intensity.";
    internal const string BenderNotRigid = "This bend is not a rigid move.";
    internal const string BenderNonFiniteMap = "The bend mapped a point to a non-finite position.";
}

/// <summary>Messages of the automatic bend frame.</summary>
internal static class Response
{
    internal const string m10 = "The selection has no geometry to bend.";
    internal const string m11 = "The selection has no length to bend along.";
}

/// <summary>Messages of the bend computation.</summary>
internal static class Strings
{
    internal const string BendNoOpenFile = "Nothing is selected to bend.";
    internal const string BendTooManySlices = "The bend would cut the model into too many pieces. Use fewer segments or a shorter path.";
    internal const string BendDegenerate = "Part of the bend folds flat at a sharp path corner.";
    internal const string BendNone = "nothing of the model lies on the path.";
    internal const string BendNote = "Bent by slicing the model along the path.";

    // The run's stored recipe: its schema, its field and the link each output carries.
    internal const string BGrunStorageId = "0e88bcfd-f021-45b9-af90-d0cb828874e9";
    internal const string BGrunStorage = "PixyGeometryBenderRun";
    internal const string BGrecipeField = "Recipe";
    internal const string BGrunStoragePrefix = "Pixy Geometry Bender run ";
    internal const string BGrunField = "run";
    internal const string BGowner = "owner";
    internal const string BGcarrier = "carrier";
    internal const string BGrecipeCorrupt = "The stored bend recipe is damaged.";
    internal const string bgRunSizeLimit = "The stored bend recipe is too large.";
    internal const string bgRunOutputLimit = "The bend run has too many outputs.";
    internal const string BGleakedRecipe = "This element carries the bend link of another element (it was copied).";
    internal const string BGmissingRecipe = "The recipe this bend result links to is missing.";
    internal const string BGlinkMismatch = "The bend result links to a recipe stored for another run.";
    internal const string BGrunMismatch = "The bend result and its recipe belong to different runs.";
    internal const string BGstaleCopy = "This bend result is no longer an output of its run.";
    internal const string BGrunStorageMismatch = "The recipe storage holds another bend run.";

    // The bend output's hidden table: its text is not in the repo, so each entry is its own name.
    internal static string BIj => nameof(BIj);
    internal static string BOA => nameof(BOA);
    internal static string BOB => nameof(BOB);
    internal static string BOC => nameof(BOC);
    internal static string BOD => nameof(BOD);
    internal static string BOE => nameof(BOE);
    internal static string BOF => nameof(BOF);
    internal static string BOG => nameof(BOG);
    internal static string BOH => nameof(BOH);
    internal static string BOI => nameof(BOI);
    internal static string BOJ => nameof(BOJ);
    internal static string BOK => nameof(BOK);
    internal static string BOL => nameof(BOL);
    internal static string BOM => nameof(BOM);
    internal static string BON => nameof(BON);
    internal static string BOa => nameof(BOa);
    internal static string BOb => nameof(BOb);
    internal static string BOc => nameof(BOc);
    internal static string BOd => nameof(BOd);
    internal static string BOe => nameof(BOe);
    internal static string BOf => nameof(BOf);
    internal static string BOg => nameof(BOg);
    internal static string BOh => nameof(BOh);
    internal static string BOi => nameof(BOi);
    internal static string BOj => nameof(BOj);
    internal static string BOk => nameof(BOk);
    internal static string BOl => nameof(BOl);
    internal static string BOm => nameof(BOm);
    internal static string BOn => nameof(BOn);
    internal static string Bbl => nameof(Bbl);
    internal static string Bny => nameof(Bny);
    internal static string CY => nameof(CY);
    internal static string UC => nameof(UC);
    internal static string YW => nameof(YW);
    internal static string aaZ => nameof(aaZ);
    internal static string bPr => nameof(bPr);
    internal static string cD => nameof(cD);
    internal static string fi => nameof(fi);
}

/// <summary>Notes of the bend geometry capture.</summary>
internal static class BendI18n
{
    internal static string T(string key) => key switch
    {
        "note.paintUnknown" => "The paint on some faces could not be read; they keep the element's material.",
        _ => key
    };
}
