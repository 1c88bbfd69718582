// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>What the host hands a command: the session and its journal data.</summary>
public class ExternalCommandData
{
    public ExternalCommandData(UIApplication application) { Application = application; }

    public UIApplication Application { get; set; }
    public System.Collections.Generic.IDictionary<string, string> JournalData { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    public View View => Application?.ActiveUIDocument?.Document?.ActiveView;
}
