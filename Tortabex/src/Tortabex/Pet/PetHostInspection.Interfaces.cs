using Autodesk.Revit.DB;
using PetCompanion.Core.Chat;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using Revit = Autodesk.Revit.DB.BuiltInParameter;

namespace Tortabex.Pet;

sealed partial class PetHostInspection :
    ICompanionHostInspection,
    ICompanionProjectAnalysis,
    ICompanionProjectInventory,
    ICompanionToolLifecycle,
    ICompanionToolSettings,
    ICompanionSettingsHistory,
    ICompanionActivity,
    ICompanionExecution,
    ICompanionSelection,
    ICompanionExecutionAvailability,
    ICompanionExecutionProgress,
    ICompanionScheduleStudio,
    ICompanionSettingsCatalogue,
    ICompanionToolInputs,
    ICompanionToolFaceInputs,
    ICompanionToolAnimation,
    ICompanionProjectQuery,
    ICompanionProjectEdit,
    ICompanionViewImage
{
}
