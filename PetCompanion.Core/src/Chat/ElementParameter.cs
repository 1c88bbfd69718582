namespace PetCompanion.Core.Chat;

// One parameter read from a Revit element: its name, storage and value.
public sealed record ElementParameter(string Name, string Storage, string Value);
