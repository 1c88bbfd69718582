// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.Attributes;

/// <summary>How the host regenerates for a command.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class RegenerationAttribute : Attribute
{
    public RegenerationAttribute(RegenerationOption option) { Option = option; }

    public RegenerationOption Option { get; }
}
