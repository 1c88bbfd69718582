// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The host session: tolerances, version, the events the add-in subscribes to.</summary>
public class Application
{
    private readonly List<Asset> _assets = new List<Asset>();
    private readonly List<string> _journal = new List<string>();

    private readonly Dictionary<string, DefinitionFile> _sharedParameterFiles = new Dictionary<string, DefinitionFile>();

    public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
    public DocumentSet Documents { get; } = new DocumentSet();
    public string SharedParametersFilename { get; set; } = string.Empty;
    public double ShortCurveTolerance { get; } = 1.0 / 256.0;
    public double VertexTolerance { get; } = 1.0 / 1024.0;
    public string VersionNumber { get; set; } = "2025";
    public string VersionName { get; set; } = "Autodesk Revit 2025";
    public string Language { get; set; } = "English_USA";
    public string FamilyTemplatePath { get; set; } = string.Empty;
    public string Username { get; set; } = Environment.UserName;

    public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
    public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
    public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
    public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
    public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
    public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
    public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

    /// <summary>Raises <see cref="DocumentChanged"/> for the handlers the add-in registered.</summary>
    public void OnDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    public void OnDocumentClosing(DocumentClosingEventArgs args) => DocumentClosing?.Invoke(this, args);
    public void OnDocumentCreated(DocumentCreatedEventArgs args) => DocumentCreated?.Invoke(this, args);
    public void OnDocumentOpened(DocumentOpenedEventArgs args) => DocumentOpened?.Invoke(this, args);
    public void OnDocumentSaved(DocumentSavedEventArgs args) => DocumentSaved?.Invoke(this, args);
    public void OnDocumentSavedAs(DocumentSavedAsEventArgs args) => DocumentSavedAs?.Invoke(this, args);
    public void OnDocumentSynchronizedWithCentral(DocumentSynchronizedWithCentralEventArgs args) => DocumentSynchronizedWithCentral?.Invoke(this, args);
    public void OnFailuresProcessing(FailuresProcessingEventArgs args) => FailuresProcessing?.Invoke(this, args);

    /// <summary>The shared parameter file named by <see cref="SharedParametersFilename"/>, or null when it does not exist.</summary>
    public DefinitionFile OpenSharedParameterFile()
    {
        if (string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)) return null;
        if (!_sharedParameterFiles.TryGetValue(SharedParametersFilename, out var file))
            _sharedParameterFiles[SharedParametersFilename] = file = new DefinitionFile(SharedParametersFilename);
        return file;
    }

    public void WriteJournalComment(string comment, bool timeStamp) => _journal.Add(comment);

    public IList<Asset> GetAssets(AssetType assetType) => _assets.FindAll(a => a.AssetType == assetType);

    /// <summary>Documents saved in this session, by path; loading a family reads it from here.</summary>
    internal Dictionary<string, Autodesk.Revit.DB.Document> Saved { get; } = new Dictionary<string, Autodesk.Revit.DB.Document>(StringComparer.OrdinalIgnoreCase);

    /// <summary>A new, empty family document from an existing template file (the template's content is not read here).</summary>
    public Autodesk.Revit.DB.Document NewFamilyDocument(string templateFileName)
    {
        if (!System.IO.File.Exists(templateFileName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The family template does not exist: " + templateFileName);
        return new Autodesk.Revit.DB.Document(this) { IsFamilyDocument = true, Title = System.IO.Path.GetFileNameWithoutExtension(templateFileName) };
    }
}
