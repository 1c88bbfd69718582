using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex;

/// <summary>
/// Opens the services request window.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ServicesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // PixyWpfHost.Ensure runs before the window is shown, and if it throws, the window
            // never opens.
            PixyWpfHost.Ensure();
            ServicesRequestWindow.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception ends the command as Failed, and its message goes back to Revit through
            // the ref parameter.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
