// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element holding a parameter definition of the document.</summary>
public class ParameterElement : Element
{
    private readonly InternalDefinition _definition;

    protected ParameterElement(Document document, InternalDefinition definition) : base(document)
    {
        _definition = definition;
        Name = definition.Name;
        definition.Id = Id;
    }

    public InternalDefinition GetDefinition() => _definition;
}
