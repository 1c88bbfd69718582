// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.Exceptions;

public class OperationCanceledException : ApplicationException
{
    public OperationCanceledException() { }
    public OperationCanceledException(string message) : base(message) { }
}
