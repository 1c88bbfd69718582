// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The host session as seen at start-up: the document events the add-in subscribes to.</summary>
public class ControlledApplication
{
    public ControlledApplication(Application application = null) { Application = application ?? new Application(); }

    /// <summary>The session; it is the sender of <see cref="DocumentClosed"/>.</summary>
    private Application Application { get; }

    public string VersionNumber { get; set; } = "2025";
    public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
    public void OnDocumentClosed(DocumentClosedEventArgs args) => DocumentClosed?.Invoke(Application, args);

    public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
    public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
    public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
    public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
    public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
    public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
    public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

    public void OnDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    public void OnDocumentClosing(DocumentClosingEventArgs args) => DocumentClosing?.Invoke(this, args);
    public void OnDocumentCreated(DocumentCreatedEventArgs args) => DocumentCreated?.Invoke(this, args);
    public void OnDocumentOpened(DocumentOpenedEventArgs args) => DocumentOpened?.Invoke(this, args);
    public void OnDocumentSaved(DocumentSavedEventArgs args) => DocumentSaved?.Invoke(this, args);
    public void OnDocumentSavingAs(DocumentSavingAsEventArgs args) => DocumentSavingAs?.Invoke(this, args);
    public void OnDocumentSavedAs(DocumentSavedAsEventArgs args) => DocumentSavedAs?.Invoke(this, args);
    public void OnFailuresProcessing(FailuresProcessingEventArgs args) => FailuresProcessing?.Invoke(this, args);
}
