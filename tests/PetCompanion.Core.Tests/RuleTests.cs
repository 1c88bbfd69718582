using Xunit;
using PetCompanion.Core.Chat;

namespace PetCompanion.Core.Tests;

public class IntentClassificationTests
{
    private static IntentResult Classify(string question) => IntentClassifier.Classify(TextAnalysis.Normalize(question));

    [Theory]
    [InlineData("How do I use Fin Generator?", ChatIntent.HowTo)]
    [InlineData("Which tool makes a pattern on a wall?", ChatIntent.Recommend)]
    [InlineData("What can Pixy do?", ChatIntent.Capabilities)]
    [InlineData("What do I need before I start?", ChatIntent.Requirements)]
    [InlineData("hello", ChatIntent.Greeting)]
    public void Questions_get_the_intent_their_words_ask_for(string question, ChatIntent expected) =>
        Assert.Equal(expected, Classify(question).Intent);

    [Fact]
    public void A_greeting_in_front_of_a_longer_question_gives_way_to_the_question()
    {
        var result = Classify("hi there, how do I use floor filler please");
        Assert.Equal(ChatIntent.HowTo, result.Intent);
        Assert.True(result.Confidence < 1);
    }

    [Fact]
    public void Nothing_recognisable_is_unknown_with_no_confidence()
    {
        Assert.Equal(new IntentResult(ChatIntent.Unknown, 0), Classify("   "));
        Assert.Equal(ChatIntent.Unknown, Classify("zzz qqq").Intent);
    }
}

public class RoutingTests
{
    [Fact]
    public void A_balance_with_a_zero_in_its_number_is_not_a_missing_pixels_report()
    {
        var state = new ConversationState();
        Assert.Equal(CompanionRoute.Balance, state.Begin("I have 10 pixels left").Route);
        Assert.False(state.UserReportedMissingPixels);
    }

    [Fact]
    public void Which_licences_exist_is_a_product_question_and_the_active_licence_a_personal_one()
    {
        Assert.False(ProductBrain.IsAccountQuestion("Which licenses exist?"));
        Assert.True(ProductBrain.IsAccountQuestion("Which licence is active on this computer?"));
    }
}

public class ToolSearchTests
{
    private static ToolIndex Index()
    {
        var (tools, features, guidance, _) = Shipped.Load();
        return new ToolIndex(tools, features, guidance);
    }

    [Fact]
    public void A_tool_named_in_the_question_ranks_first_with_its_name_as_the_reason()
    {
        var matches = Index().Search("I want fins on my facade");
        Assert.Equal("fin-generator", matches[0].Tool.Id);
        Assert.True(matches[0].Score >= ToolIndex.MinimumScore);
    }

    [Fact]
    public void An_alias_finds_its_tool_and_words_about_nothing_find_none()
    {
        var index = Index();
        Assert.Equal("boolean-tool", index.Search("subtract one solid from another")[0].Tool.Id);
        Assert.Empty(index.Search("what's the weather like tomorrow"));
    }

    [Fact]
    public void Mentioned_tools_come_back_in_the_order_the_question_names_them()
    {
        var mentioned = Index().Mentioned("Compare Floor Filler and Pattern Generator");
        Assert.Equal(new[] { "floor-filler", "pattern-generator" }, mentioned.Select(t => t.Id));
    }
}
