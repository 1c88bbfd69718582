namespace PetCompanion.Core.Navigation;

/// <summary>
/// One step of a guide tour: a control to find, what the pet says about it, and how the
/// tour moves on.
/// </summary>
/// <param name="Control">The control to find now.</param>
/// <param name="Name">What to find it as — its name in Revit, which is what the user sees.</param>
/// <param name="Say">What the pet says about it.</param>
/// <param name="Wait">How the tour moves on to the next step.</param>
public sealed record RevitGuideStep(RevitControl Control, string Name, string Say, RevitGuideWait Wait) { }

/// <summary>
/// A guide tour: its title, the steps to take in order, and what the pet says when it is done.
/// </summary>
/// <param name="Title">What the tour is called.</param>
/// <param name="Steps">The steps, in the order they are taken.</param>
/// <param name="Done">What the pet says once the tour is finished.</param>
public sealed record RevitGuidePlan(string Title, IReadOnlyList<RevitGuideStep> Steps, string Done);
