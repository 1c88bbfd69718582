using PetCompanion.Core.Ai;
using PetCompanion.Core.Config;
using PetCompanion.Wpf.Settings;
using PetCompanion.Wpf.Setup;
using Xunit;

public class PreferenceChoiceTests
{
    private sealed record Recommendation((string Name, AiModel Model) Choice, SmartModelChoice? Recommended,
        Func<SmartModelChoice, string> DownloadFor, string? SmartPetDownload) : IModelRecommendation;

    [Fact]
    public void Finishing_setup_stores_the_cloud_choice_and_marks_setup_done()
    {
        var original = new PetPreferences();
        var setup = new PetSetupViewModel(original, new Recommendation(("", AiCatalog.Small), null, _ => "", null), null, cloudAvailable: true);
        setup.ApplyCloudAccount(signedIn: true, hasPixels: true, balance: 40);
        setup.AiMode = AiChoice.CloudOnly;
        setup.CompanionName = "  Mochi ";

        var result = setup.Result();

        Assert.True(result.OnboardingCompleted);
        Assert.Equal(PetBrainMode.CloudOnly, result.BrainMode);
        Assert.Equal("Mochi", result.DisplayName);
        Assert.False(original.OnboardingCompleted);
    }

    [Fact]
    public void Setup_shows_the_stored_fixed_brain_size()
    {
        var stored = new PetPreferences { SmartModel = SmartModelChoice.MediumBalanced };
        var setup = new PetSetupViewModel(stored, new Recommendation(("", AiCatalog.Small), null, _ => "", ""));

        Assert.True(setup.SmartFixed);
        Assert.Equal(SmartModelChoice.MediumBalanced, setup.ChosenBrain?.Choice);
    }

    [Fact]
    public void Restoring_defaults_in_settings_keeps_the_name_progress_and_setup_flag()
    {
        var current = new PetPreferences { CompanionName = "Pip", OnboardingCompleted = true, AudioVolume = 0.2, ExplainedTools = { "array" } };
        var settings = new PetSettingsViewModel(current, 4, "settings.json", "logs");
        settings.UseDefaultSpeechDuration = false;
        settings.SpeechSeconds = 9;

        settings.RestoreDefaults();
        var result = settings.Result();

        Assert.Equal("Pip", result.CompanionName);
        Assert.Equal(new[] { "array" }, result.ExplainedTools);
        Assert.Equal(PetPreferences.Recommended().AudioVolume, result.AudioVolume);
        Assert.Null(result.SpeechSeconds);
        Assert.True(result.OnboardingCompleted);
    }
}
