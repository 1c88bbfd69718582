// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.Attributes;

/// <summary>How the host opens transactions for a command.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { Mode = mode; }

    public TransactionMode Mode { get; }
}
