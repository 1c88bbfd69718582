using System;
using PetCompanion.Core.Placement;

namespace PetCompanion.Core.Navigation
{
    /// <summary>How the pet approaches a target.</summary>
    public enum ApproachStyle { Explain, Glide, Walk, Gesture }

    /// <summary>The kinds of Revit UI the guide points at besides buttons: the edit-pencil button beside the
    /// Type combo, the Type Properties dialog's own rows and its Apply and OK buttons.</summary>
    public enum RevitControl
    {
        /// <summary>
        /// EditType is the pencil button next to the Type combo.
        /// </summary>
        EditType,
        PaletteParameter, PaletteApply,
        /// <summary>
        /// These controls belong to the Type Properties dialog and exist only while it is open.
        /// </summary>
        TypeParameter, TypeDuplicate, TypeApply, TypeOk,
        EditTypeButton,
        PaletteCollapse,
        PaletteControl,
        TypeControl,
        TypeDelete,
        TypeRename
    }

    /// <summary>What a Revit walkthrough waits for before moving on.</summary>
    public enum RevitGuideWait { UserNext, TypePropertiesOpens, TypePropertiesCloses }

    /// <summary>
    /// The bridge to the UI-automation layer: given a ribbon id, find its on-screen top-left and
    /// the id of the control the cursor is over.
    /// </summary>
    public interface IToolTargetLocator
    {
        /// <summary>
        /// Finds where a ribbon control sits on screen.
        /// </summary>
        ToolTarget Locate(string ribbonId);
        /// <summary>
        /// Returns the id of the control under the cursor.
        /// </summary>
        string IdentifyAt(ScreenPoint cursor);
    }

    /// <summary>Locates Revit's own UI controls by name.</summary>
    public interface IRevitUiLocator
    {
        ToolTarget Locate(RevitControl control, string name);
        /// <summary>
        /// Used to wait for the dialog to open or close before the guide moves on.
        /// </summary>
        bool TypePropertiesOpen();
    }
}
