using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex.ScheduleStudio;

/// <summary>
/// 明细表工坊的 Revit 命令入口。
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class StudioCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Checks write access before opening anything. Without it the command ends as Cancelled
        // after the prompt.
        if (!StudioAvailability.RefuseWithoutAccess()) return Result.Cancelled;
        try
        {
            StudioHost.ShowFor(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Failures are reported here and returned as Cancelled, so Revit shows no error of its
            // own.
            StudioHost.ReportFailure(ex);
            return Result.Cancelled;
        }
    }
}

/// <summary>
/// 命令可用性：有打开的项目文档、非族文档且有有效授权时才可用。
/// </summary>
public sealed class StudioAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories)
    {
        var doc = app.ActiveUIDocument?.Document;
        // Availability reads the ribbon's answer only (lookUp false), while Execute also looks up the
        // per-tool grants. The command can therefore be enabled yet still refuse when run.
        if (doc is null || doc.IsFamilyDocument || !PixyTrialGate.HasActiveAccess(false)) return false;
        return true;
    }

    /// <summary>命令入口的访问检查，无写入权限时提示并拒绝。</summary>
    internal static bool RefuseWithoutAccess()
    {
        // Returns true when access is active after the full look-up, letting the command proceed. Otherwise it
        // shows the notice and returns false.
        if (Tortabex.PixyTrialGate.HasActiveAccess(true)) return true;
        ModernMessageBox.Show("试用期已结束。请续费后继续修改表格。", "允许: 暂时不可编辑",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return false;
    }
}
