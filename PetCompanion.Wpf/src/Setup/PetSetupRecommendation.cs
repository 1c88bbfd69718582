using PetCompanion.Core.Ai;

namespace PetCompanion.Wpf.Setup;

/// <summary>
/// What the setup window read from the brain for its view-model: the model this PC would get,
/// the choice that picks it, what each choice still downloads and the smart pet's download now
/// (null when this PC cannot run the local brain).
/// </summary>
internal sealed record PetSetupRecommendation(
    (string Name, AiModel Model) Choice,
    SmartModelChoice? Recommended,
    Func<SmartModelChoice, string> DownloadFor,
    string? SmartPetDownload) : IModelRecommendation;
