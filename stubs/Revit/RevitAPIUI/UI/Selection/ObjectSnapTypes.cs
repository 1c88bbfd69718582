// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.UI.Selection;

[Flags]
public enum ObjectSnapTypes
{
    None = 0,
    Endpoints = 1,
    Midpoints = 2,
    Nearest = 4,
}
