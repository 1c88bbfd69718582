// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A shared parameter the document knows, by its Guid.</summary>
public class SharedParameterElement : ParameterElement
{
    private SharedParameterElement(Document document, InternalDefinition definition, Guid guid) : base(document, definition)
    {
        GuidValue = guid;
    }

    public Guid GuidValue { get; }

    public static SharedParameterElement Lookup(Document document, Guid guid) =>
        document.AllElements().OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);

    /// <summary>The element the document keeps for a shared definition once it is bound.</summary>
    internal static SharedParameterElement For(Document document, ExternalDefinition definition) =>
        Lookup(document, definition.GUID)
        ?? new SharedParameterElement(document, new InternalDefinition(definition.Name, definition.GetDataType(), BuiltInParameter.INVALID), definition.GUID);
}
