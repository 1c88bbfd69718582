namespace PetCompanion.Core.Ai;

/// <summary>What the tool pages that use the pet's AI say about it.</summary>
public static class ToolAi
{
    /// <summary>The feature a tool page names when its AI needs sign-in or AI Pixels.</summary>
    public const string NeedsAiFeature = "AI suggestions";

    /// <summary>Shown with a result the cloud produced.</summary>
    public const string CloudNote = "Answered in the cloud with your Tortabex account (1 AI Pixel).";
}
