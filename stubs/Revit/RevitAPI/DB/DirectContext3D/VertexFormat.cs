// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D;

public class VertexFormat
{
}
