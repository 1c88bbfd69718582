using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Tortabex.Pet.ToolSettings;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection : ICompanionHostInspection,
    ICompanionProjectAnalysis,
    ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings,
    ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution,
    ICompanionSelection, ICompanionExecutionAvailability,
    ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue
    , ICompanionToolInputs, ICompanionToolFaceInputs,
    ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit,
    ICompanionViewImage
{
    /// <summary>The wall sides a face-input tool writes.</summary>
    private static class FaceSides
    {
        internal const string Front = "front";
        internal const string Rear = "rear";
        internal const string All = "all";
    }

    ///<summary>
    /// Opens a face-input tool and takes the face writer its binder builds.
    ///
    /// The write is a delegate the tool builds while its window is open, so the work is handed back to the main thread,
    /// which runs it against the current selection.
    /// </summary>
    public async Task<CapabilityResult> GetCustomFacesWriteAsync(string side, string toolId,CancellationToken cancel = default)
    {
        // Only the known face-input tools and the front, rear or all sides are accepted; anything
        // else fails before a tool window is opened.
        if (!FaceInputTools.Contains(toolId) ||
            (side != FaceSides.Front && side != FaceSides.Rear && side != FaceSides.All))
        {
            return CapabilityResult.Fail(PetCompanion.Core.UI.ShapedTasks.ExtractorsTools);
        }

        // The binder builds the writer while the tool window is open, so a null result means no
        // writer was made and nothing can be applied.
        var writer = await PixyToolSettings.OnOpenTool<Func<UIApplication, IReadOnlyList<Reference>, CapabilityResult>>(
            toolId, (binder, window) => binder.FaceWriter);

        if (writer == null)
        {
           return CapabilityResult.Fail(PetCompanion.Core.UI.ShapedLabels.ExtractorToolsUnloaded);
        }

        // The front (exterior) or rear (interior) side is picked from the selected walls as
        // SelectWallFacesAsync picks it.
        if (side != FaceSides.All)
            return await ReadAsync(new FacePick { cancel = cancel, side = side == FaceSides.Front ? "exterior" : "interior", writer = writer }.Pick, cancel);

        // The selection is read inside the main-thread call, so the writer sees whatever is
        // selected when it runs. With no active document or selection it gets an empty list rather
        // than null.
        return await ReadAsync(app => writer(app,
            new List<Reference>(app.ActiveUIDocument?.Selection?.GetReferences() ?? Array.Empty<Reference>())), cancel);
    }
}
