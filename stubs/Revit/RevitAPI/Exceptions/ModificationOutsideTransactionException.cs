// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.Exceptions;

public class ModificationOutsideTransactionException : ApplicationException
{
    public ModificationOutsideTransactionException() { }
    public ModificationOutsideTransactionException(string message) : base(message) { }
}
