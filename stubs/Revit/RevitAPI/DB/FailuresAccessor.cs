// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The failure messages of a transaction; warnings can be deleted.</summary>
public class FailuresAccessor
{
    private readonly List<FailureMessageAccessor> _messages;

    private readonly string _transactionName;

    public FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages, string transactionName = "")
    {
        Document = document;
        _transactionName = transactionName;
        _messages = new List<FailureMessageAccessor>(messages ?? new FailureMessageAccessor[0]);
    }

    public Document GetDocument() => Document;
    public string GetTransactionName() => _transactionName;
    private Document Document { get; }

    public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(_messages);

    public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => _messages.FindAll(m => m.GetSeverity() == severity);

    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() == FailureSeverity.Warning) _messages.Remove(failure);
    }

    public FailureSeverity GetSeverity()
    {
        var worst = FailureSeverity.None;
        foreach (var m in _messages) if (m.GetSeverity() > worst) worst = m.GetSeverity();
        return worst;
    }
}
