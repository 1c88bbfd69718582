// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.UI;

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Retry = 16,
    Close = 32,
}
