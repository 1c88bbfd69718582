// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>What an IFC export is to contain.</summary>
public class IFCExportOptions : APIObject
{
    private readonly Dictionary<string, string> _options = new Dictionary<string, string>();

    public IFCVersion FileVersion { get; set; } = IFCVersion.IFC4;
    public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
    public bool ExportBaseQuantities { get; set; }

    public void AddOption(string name, string value) => _options[name] = value;
    public IDictionary<string, string> Options => new Dictionary<string, string>(_options);
}
