// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.UI.Events;

/// <summary>The host is idle; a handler may ask to be called again at once.</summary>
public class IdlingEventArgs : EventArgs
{
    public bool RaisedWithoutDelay { get; private set; }

    public void SetRaiseWithoutDelay() => RaisedWithoutDelay = true;
}
