using PetCompanion.Core.Ai;
using PetCompanion.Wpf.Setup;
using Xunit;

public class AiChoiceTests
{
    [Fact]
    public void Stored_settings_map_to_a_choice_and_back()
    {
        Assert.Equal(AiChoice.LocalOnly, AiChoiceModes.FromPreferences(PetBrainMode.LocalOnly, false));
        Assert.Equal(AiChoice.CloudOnly, AiChoiceModes.FromPreferences(PetBrainMode.Auto, localEnabled: false));
        Assert.Equal(AiChoice.LocalAndCloud, AiChoiceModes.FromPreferences(PetBrainMode.Auto, localEnabled: true));
        Assert.Equal(PetBrainMode.Auto, AiChoiceModes.BrainMode(AiChoice.LocalAndCloud));
        Assert.Equal(PetBrainMode.CloudOnly, AiChoiceModes.BrainMode(AiChoice.CloudOnly));
    }

    [Fact]
    public void Account_recommends_only_what_it_can_use()
    {
        var paid = new AiAccountView(true, "", "", true, true, true, 120);
        var broke = paid with { HasPixels = false };
        var nothing = new AiAccountView(false, "", "", true, false, null, null);

        Assert.Equal(AiChoice.LocalAndCloud, paid.Recommended);
        Assert.Equal(AiChoice.LocalOnly, broke.Recommended);
        Assert.False(broke.Usable(AiChoice.CloudOnly));
        Assert.True(broke.ShowPlans);
        Assert.Null(nothing.Recommended);
    }
}
