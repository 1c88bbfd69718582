/*
 * Result of a revert: success flag, removed and kept counts, message.
 */
namespace PetCompanion.Core.Chat;

public sealed record RevertReport(bool Reverted, int Removed, int Kept, string Message);
