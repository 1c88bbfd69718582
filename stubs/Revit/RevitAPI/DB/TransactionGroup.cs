// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>Transactions grouped into one undo step; rolling back puts back the elements held at its start.</summary>
public class TransactionGroup : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private Document.Snapshot _snapshot;

    public TransactionGroup(Document document) : this(document, string.Empty) { }

    public TransactionGroup(Document document, string name)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        Name = name;
    }

    public string Name { get; }
    public bool IsValidObject => _document.IsValidObject;
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

    public TransactionStatus Start()
    {
        _snapshot = _document.TakeSnapshot();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => End(TransactionStatus.Committed);
    public TransactionStatus Assimilate() => End(TransactionStatus.Committed);

    public TransactionStatus RollBack()
    {
        End(TransactionStatus.RolledBack);
        _document.Restore(_snapshot);
        return _status;
    }

    private TransactionStatus End(TransactionStatus status)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
        return _status = status;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}
