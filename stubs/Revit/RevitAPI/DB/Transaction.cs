// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>
/// A named change to a document. While started, the document is modifiable; rolling back
/// puts back the set of elements the document held at the start.
/// </summary>
public class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();
    private Document.Snapshot _snapshot;

    public Transaction(Document document) : this(document, string.Empty) { }

    public Transaction(Document document, string name)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        Name = name;
    }

    public string Name { get; private set; }
    public bool IsValidObject => _document.IsValidObject;

    public string GetName() => Name;
    public void SetName(string name) => Name = name;
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

    public TransactionStatus Start()
    {
        if (_status == TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        if (_document.IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
        _snapshot = _document.TakeSnapshot();
        _document.OpenTransactions++;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Start(string name)
    {
        Name = name;
        return Start();
    }

    public TransactionStatus Commit()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        _document.OpenTransactions--;
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus Commit(FailureHandlingOptions options)
    {
        _failureHandlingOptions = options ?? _failureHandlingOptions;
        return Commit();
    }

    public TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        _document.OpenTransactions--;
        _document.Restore(_snapshot);
        return _status = TransactionStatus.RolledBack;
    }

    public TransactionStatus RollBack(FailureHandlingOptions options) => RollBack();

    public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;

    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options;

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}
