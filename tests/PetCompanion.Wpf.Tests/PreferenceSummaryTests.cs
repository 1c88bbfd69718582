using PetCompanion.Core.Config;
using PetCompanion.Wpf.Setup;
using Xunit;

public class PreferenceSummaryTests
{
    [Fact]
    public void Summary_names_the_pet_and_reads_each_choice_as_words()
    {
        var preferences = new PetPreferences { CompanionName = "Mochi", Navigation = NavigationMode.WalkToTool, Speech = SpeechMode.Silent };

        var lines = PreferenceSummary.Describe(preferences);

        Assert.Contains(new SummaryLine("Name", "Mochi"), lines);
        Assert.Contains(new SummaryLine("Finding a tool", "Walk to tool"), lines);
        Assert.Contains("Speech: Silent", PreferenceSummary.ToPlainText(preferences));
    }
}
