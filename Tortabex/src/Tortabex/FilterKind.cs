namespace Tortabex;

/// <summary>
/// The kind of value a selection filter field holds, from the parameter's storage type.
/// </summary>
internal enum FilterKind
{
    Text,
    Integer,
    Number,
    Reference,
}
