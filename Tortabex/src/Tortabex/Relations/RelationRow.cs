/*
 * Carries one relation record as nine settable string properties, with no validation or
 * conversion.
 */
namespace Tortabex.Relations;

internal sealed class RelationRow
{
    /// <summary>
    /// Each property stays null until a caller assigns it, since nothing here initializes them.
    /// </summary>
    public string Id { get; set; }
    public string Tool { get; set; }
    public string Source { get; set; }
    public string Pattern { get; set; }
    public string Elements { get; set; }
    public string State { get; set; }
    public string Rule { get; set; }
    public string Updated { get; set; }
    public string Note { get; set; }
}
