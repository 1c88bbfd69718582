using DalvaLia.Core;

namespace DalvaLia.UI
{
    // The publish window's string table, built only so that its callers compile. Its text is not
    // had here: nothing is decoded and no text stands in its place. Each member is its own name as
    // an opaque token; the two that name a setting (the endpoint variable and the default endpoint)
    // read it from where the code keeps it.
    internal static class UiText
    {
        internal const string FmtCount = nameof(FmtCount);
        internal const string FmtHeightMeters = nameof(FmtHeightMeters);
        internal const string FmtShortScale = nameof(FmtShortScale);
        internal const string FmtSizeMb = nameof(FmtSizeMb);
        internal const string Glb_Tile = nameof(Glb_Tile);
        internal const string Pub_Title = nameof(Pub_Title);
        internal static string PublishEnvVar => Settings.PublishEndpointEnvVar;
        internal const string Publish_CacheEntrySep = nameof(Publish_CacheEntrySep);
        internal const string Publish_CacheEntryUnit = nameof(Publish_CacheEntryUnit);
        internal const string Publish_Cost = nameof(Publish_Cost);
        internal const string Publish_CostEnd = nameof(Publish_CostEnd);
        internal const string Publish_CostNotePrefix = nameof(Publish_CostNotePrefix);
        internal const string Publish_CostNoteSuffix = nameof(Publish_CostNoteSuffix);
        internal static string Publish_DefaultEndpoint => PixyCloudLinks.PublishEndpoint;
        internal const string Publish_ElementsSelected = nameof(Publish_ElementsSelected);
        internal const string Publish_ElementsSelectedEnd = nameof(Publish_ElementsSelectedEnd);
        internal const string Publish_ElementsSelectedNote = nameof(Publish_ElementsSelectedNote);
        internal const string Publish_ExportThis = nameof(Publish_ExportThis);
        internal const string Publish_ExportThisNote = nameof(Publish_ExportThisNote);
        internal const string Publish_ExportThisTooltip = nameof(Publish_ExportThisTooltip);
        internal const string Publish_ExportThisTooltipEmpty = nameof(Publish_ExportThisTooltipEmpty);
        internal const string Publish_FolderHint = nameof(Publish_FolderHint);
        internal const string Publish_Footer1Credit = nameof(Publish_Footer1Credit);
        internal const string Publish_FooterDot = nameof(Publish_FooterDot);
        internal const string Publish_FooterMb = nameof(Publish_FooterMb);
        internal const string Publish_FooterRevitHint = nameof(Publish_FooterRevitHint);
        internal const string Publish_Footprint_BIM = nameof(Publish_Footprint_BIM);
        internal const string Publish_Footprint_Bind = nameof(Publish_Footprint_Bind);
        internal const string Publish_Footprint_Colors = nameof(Publish_Footprint_Colors);
        internal const string Publish_Footprint_CommaSep = nameof(Publish_Footprint_CommaSep);
        internal const string Publish_Footprint_Default = nameof(Publish_Footprint_Default);
        internal const string Publish_Footprint_Degrees = nameof(Publish_Footprint_Degrees);
        internal const string Publish_Footprint_Detail = nameof(Publish_Footprint_Detail);
        internal const string Publish_Footprint_Flat = nameof(Publish_Footprint_Flat);
        internal const string Publish_Footprint_FlipV = nameof(Publish_Footprint_FlipV);
        internal const string Publish_Footprint_Ft = nameof(Publish_Footprint_Ft);
        internal const string Publish_Footprint_NoLinks = nameof(Publish_Footprint_NoLinks);
        internal const string Publish_Footprint_NoMove = nameof(Publish_Footprint_NoMove);
        internal const string Publish_Footprint_NoNormals = nameof(Publish_Footprint_NoNormals);
        internal const string Publish_Footprint_Offset = nameof(Publish_Footprint_Offset);
        internal const string Publish_Footprint_Rotate = nameof(Publish_Footprint_Rotate);
        internal const string Publish_Footprint_Separator = nameof(Publish_Footprint_Separator);
        internal const string Publish_Footprint_SplitByElem = nameof(Publish_Footprint_SplitByElem);
        internal const string Publish_Footprint_Stretch = nameof(Publish_Footprint_Stretch);
        internal const string Publish_GlbFilter = nameof(Publish_GlbFilter);
        internal const string Publish_ImportGlb = nameof(Publish_ImportGlb);
        internal const string Publish_NoModelHint = nameof(Publish_NoModelHint);
        internal const string Publish_NoReexportTooltip = nameof(Publish_NoReexportTooltip);
        internal const string Publish_NoThreeDHint = nameof(Publish_NoThreeDHint);
        internal const string Publish_OptFilter = nameof(Publish_OptFilter);
        internal const string Publish_OptOk = nameof(Publish_OptOk);
        internal const string Publish_OptReady = nameof(Publish_OptReady);
        internal const string Publish_OptSetupOptional = nameof(Publish_OptSetupOptional);
        internal const string Publish_OptUnavailable = nameof(Publish_OptUnavailable);
        internal const string Publish_RecoveryPrompt = nameof(Publish_RecoveryPrompt);
        internal const string Publish_RecoveryPromptEnd = nameof(Publish_RecoveryPromptEnd);
        internal const string Publish_RecoveryTitle = nameof(Publish_RecoveryTitle);
        internal const string Publish_Title = nameof(Publish_Title);
        internal const string UploadBrowser_ThisView = nameof(UploadBrowser_ThisView);
    }
}
