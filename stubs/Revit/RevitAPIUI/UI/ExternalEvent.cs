// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI;

/// <summary>
/// A request to run a handler in the host's API context. Raise queues it; the host runs the
/// queue (see <see cref="RunPending"/>) when it is idle.
/// </summary>
public class ExternalEvent : IDisposable
{
    private static readonly List<ExternalEvent> Queue = new List<ExternalEvent>();
    private readonly IExternalEventHandler _handler;
    private bool _pending;
    private bool _disposed;

    private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

    public bool IsPending => _pending;

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler)));

    public ExternalEventRequest Raise()
    {
        if (_disposed) return ExternalEventRequest.Denied;
        if (_pending) return ExternalEventRequest.Pending;
        _pending = true;
        lock (Queue) Queue.Add(this);
        return ExternalEventRequest.Accepted;
    }

    /// <summary>Runs every raised event's handler once, in order, as the host does when idle.</summary>
    public static void RunPending(UIApplication application)
    {
        List<ExternalEvent> raised;
        lock (Queue)
        {
            raised = new List<ExternalEvent>(Queue);
            Queue.Clear();
        }
        foreach (var e in raised)
        {
            e._pending = false;
            if (!e._disposed) e._handler.Execute(application);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        lock (Queue) Queue.Remove(this);
    }
}
