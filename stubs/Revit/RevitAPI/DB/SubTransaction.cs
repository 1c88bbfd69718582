// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A part of an open transaction that can be rolled back on its own.</summary>
public class SubTransaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private Document.Snapshot _snapshot;

    public SubTransaction(Document document)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
    }

    public bool IsValidObject => _document.IsValidObject;
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

    public TransactionStatus Start()
    {
        if (!_document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        _snapshot = _document.TakeSnapshot();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        _document.Restore(_snapshot);
        return _status = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}
