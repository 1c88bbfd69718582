namespace Tortabex.ScheduleStudio;

/// <summary>Named layout, tied to one tool when scoped, otherwise reusable across the model.</summary>
internal sealed class StudioPreset
{
    /// <summary>
    /// A new Guid per preset keeps identity stable when presets are renamed or share a name.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Tool { get; set; }
    public StudioLayout Layout { get; set; } = new();
    /// <summary>
    /// The tool is appended so scoped presets with equal names stay distinguishable in lists.
    /// </summary>
    public override string ToString() => Name + (string.IsNullOrEmpty(Tool) ? "" : " · " + Tool);
}
