namespace Tortabex;

/// <summary>
/// Per-tool grants as the licence client (A.A) holds them. Only what A.A holds as licensed is a
/// grant; a blocked install holds none, and every tool without a grant counts as premium-owned.
/// </summary>
internal static class PixyEntitlement
{
    internal static bool IsBlocked => A.A.IsBlocked || A.A.IsHardBlocked;

    internal static bool HasGrant(string toolName)
    {
        if (IsBlocked || string.IsNullOrEmpty(toolName)) return false;
        try { return toolName.HasFeatureAccess(); }
        catch { return false; }
    }

    /// <summary>True for a tool window that needs the premium gate: any tool not held as licensed.</summary>
    internal static bool IsToolPremiumOwned(string? toolId) => !string.IsNullOrEmpty(toolId) && !HasGrant(toolId);
}

/// <summary>Which trial counter a tool's badge reads: the licence client's panel family.</summary>
internal static class PixyTrialState
{
    internal enum ToolKind { Unknown, Generate, Modify }

    internal static ToolKind KindFor(string toolName)
    {
        if (string.IsNullOrEmpty(toolName)) return ToolKind.Unknown;
        return A.A.GetToolFamily(toolName) switch
        {
            A.A.ToolFamily.Generate => ToolKind.Generate,
            A.A.ToolFamily.Modify => ToolKind.Modify,
            _ => ToolKind.Unknown
        };
    }
}

/// <summary>Whether the UI thread is inside a modal message pump (a dialog's frame).</summary>
internal static class FrameWorkerGate
{
    internal static bool IsInsideModalPump() => System.Windows.Interop.ComponentDispatcher.IsThreadModal;
}
