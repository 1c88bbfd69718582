// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

public enum GraphicsStyleType
{
    Projection,
    Cut,
}
