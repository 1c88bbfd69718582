/*
 * Records whether a selection change was verified, plus its element IDs and a message.
 */
namespace PetCompanion.Core.Chat;

public sealed record SelectionChange(
    bool Verified,
    IReadOnlyList<string> ElementIds,
    string Message);
