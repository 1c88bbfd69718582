// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>How a parameter definition is bound to elements.</summary>
public abstract class Binding : APIObject
{
}

/// <summary>A binding to the elements of some categories.</summary>
public abstract class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

    public CategorySet Categories { get; set; }
}

/// <summary>A binding to element instances.</summary>
public class InstanceBinding : ElementBinding
{
    public InstanceBinding() : base(null) { }
    public InstanceBinding(CategorySet categories) : base(categories) { }
}

/// <summary>A binding to element types.</summary>
public class TypeBinding : ElementBinding
{
    public TypeBinding() : base(null) { }
    public TypeBinding(CategorySet categories) : base(categories) { }
}
