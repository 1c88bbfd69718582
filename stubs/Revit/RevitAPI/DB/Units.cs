// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The document's display units: format options per spec, held as set.</summary>
public class Units : APIObject
{
    private readonly Dictionary<string, FormatOptions> _options = new Dictionary<string, FormatOptions>();

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        _options.TryGetValue(specTypeId.TypeId, out var options) ? options : new FormatOptions(UnitUtils.DefaultUnitFor(specTypeId));

    public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId.TypeId] = options;
}
