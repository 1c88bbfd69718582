namespace Tortabex;

/// <summary>Ids of the AI tools the trial gate names. The real ids are not in the source: each is
/// its own name as an opaque token.</summary>
internal static class ToolNames
{
    internal const string AskAi = nameof(AskAi);
    internal const string AiDxf = nameof(AiDxf);
    internal const string AiMat = nameof(AiMat);
    internal const string AiElevation = nameof(AiElevation);
}
