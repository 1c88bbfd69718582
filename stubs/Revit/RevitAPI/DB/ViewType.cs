// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

public enum ViewType
{
    AreaPlan,
    CeilingPlan,
    ColumnSchedule,
    Detail,
    DraftingView,
    DrawingSheet,
    Elevation,
    EngineeringPlan,
    FloorPlan,
    Internal,
    Legend,
    PanelSchedule,
    ProjectBrowser,
    Report,
    Schedule,
    Section,
    SystemBrowser,
    ThreeD,
    Undefined,
}
