using PetCompanion.Core.Catalog;
using PetCompanion.Wpf.Companion;
using Xunit;

public class GuidedTourTests
{
    private static ToolEntry Tool(string id) => new() { Id = id, Name = id, Summary = id + " does things.", RibbonPath = "Pixy › " + id };

    [Fact]
    public void Tour_walks_each_tool_from_ribbon_through_its_features_to_the_end()
    {
        var tour = new GuidedTour(new[] { Tool("array"), Tool("scale") }, "Show me round");
        var guide = new ToolGuide { ToolId = "array", Intro = "Arrays copy things.", Features = { new ToolFeature { Name = "Count", Says = "How many." }, new ToolFeature { Name = "Spacing", Says = "How far apart." } } };

        Assert.Equal(TourPhase.AtRibbon, tour.Phase);
        Assert.StartsWith("(1 of 2) This is array.", tour.Prompt(canPoint: true).Text);
        Assert.False(tour.OnToolWindowOpened("scale", guide));
        Assert.True(tour.OnToolWindowOpened("ARRAY", guide));
        Assert.Equal("Arrays copy things. Count: How many.", tour.Prompt(true).Text);

        tour.Advance();
        Assert.Equal("Spacing", tour.CurrentFeature!.Name);
        tour.Advance();
        Assert.Equal(TourPhase.AtClose, tour.Phase);
        tour.OnToolWindowClosed();
        Assert.Equal("scale", tour.CurrentTool!.Id);

        tour.SkipTool();
        Assert.Equal(TourPhase.Finished, tour.Phase);
        Assert.Equal(2, tour.ToolNumber);
        Assert.StartsWith("That's the lot — 2 tool(s).", tour.Prompt(true).Text);
    }
}
