/*
 * Recognizes plan and run ids by their fixed prefix and lowercase hex tail.
 */
namespace PetCompanion.Core.Chat;

public static class ExecutionIds
{
    public const string PlanPrefix = "xpl-";
    public const string RunPrefix = "xrn-";

    public static bool IsPlanId(string value) => Is(value, PlanPrefix);
    public static bool IsRunId(string value) => Is(value, RunPrefix);

    /// <summary>
    /// For example, "xpl-" plus 12 lowercase hex digits gives length 16 and passes; null, uppercase
    /// hex or any other length fails.
    /// </summary>
    private static bool Is(string value, string prefix) =>
        value is not null && value.Length == 16 && value.StartsWith(prefix, StringComparison.Ordinal)
        && value.Skip(prefix.Length).All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
}
