namespace PetCompanion.Core.Chat
{
    /// <summary>
    /// A card in a chat reply that shows a tool: its id, its name, where it lives, and what the
    /// tool does.
    /// </summary>
    public sealed record ChatToolCard(string ToolId, string Name, string Where, string Why);
}
