// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB.Events;

/// <summary>Arguments of the document events: the document they concern.</summary>
public class RevitAPIEventArgs : EventArgs
{
    public bool Cancellable { get; protected set; }
    private bool _cancelled;

    public void Cancel() { if (Cancellable) _cancelled = true; }
    public bool IsCancelled() => _cancelled;
}

public class DocumentClosingEventArgs : RevitAPIEventArgs
{
    public DocumentClosingEventArgs(Document document) { Document = document; Cancellable = true; }
    public Document Document { get; }
}

public class DocumentCreatedEventArgs : RevitAPIEventArgs
{
    public DocumentCreatedEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class DocumentOpenedEventArgs : RevitAPIEventArgs
{
    public DocumentOpenedEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class DocumentSavedEventArgs : RevitAPIEventArgs
{
    public DocumentSavedEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class DocumentSavingAsEventArgs : RevitAPIEventArgs
{
    public DocumentSavingAsEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class DocumentSavedAsEventArgs : RevitAPIEventArgs
{
    public DocumentSavedAsEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class DocumentSynchronizedWithCentralEventArgs : RevitAPIEventArgs
{
    public DocumentSynchronizedWithCentralEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class DocumentClosedEventArgs : RevitAPIEventArgs
{
    public DocumentClosedEventArgs(int documentId) { DocumentId = documentId; }
    public int DocumentId { get; }
}
