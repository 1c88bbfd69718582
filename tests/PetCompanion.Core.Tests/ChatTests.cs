using Xunit;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Config;
using PetCompanion.Core.Help;
using PetCompanion.Core.Guidance;

namespace PetCompanion.Core.Tests;

public class ChatTests
{
    [Fact]
    public void A_typed_question_is_answered_from_the_loaded_catalogue()
    {
        var (tools, features, guidance, troubleshooting) = Shipped.Load();
        var session = new ChatSession(new ChatEngine(tools, features, guidance, troubleshooting, new PetPreferences()));

        var reply = session.Send("How do I use Pattern Generator?");

        Assert.Equal(ChatIntent.HowTo, reply.Intent);
        Assert.Equal("Using Pattern Generator", reply.StepsTitle);
        Assert.Equal("Open it from Pixy › Pixy › Pattern Generator.", reply.Steps[0]);
        Assert.Contains(reply.Steps, s => s.StartsWith("Base scale — "));
        Assert.Equal(2, session.Entries.Count);
    }

    [Fact]
    public void A_how_to_that_describes_the_tool_under_discussion_is_answered_for_it()
    {
        var (tools, features, guidance, troubleshooting) = Shipped.Load();
        var session = new ChatSession(new ChatEngine(tools, features, guidance, troubleshooting, new PetPreferences()));
        session.Send("How do I use Fin Generator?");

        var reply = session.Send("How do I change the fin spacing?");

        Assert.Equal(ChatIntent.HowTo, reply.Intent);
        Assert.Equal("Using Fin Generator", reply.StepsTitle);
    }

    [Fact]
    public void A_tool_that_is_not_working_gets_its_known_causes_before_the_user_says_what_happened()
    {
        var (tools, features, guidance, troubleshooting) = Shipped.Load();
        var session = new ChatSession(new ChatEngine(tools, features, guidance, troubleshooting, new PetPreferences()));

        var reply = session.Send("Pattern Generator is not working");

        Assert.Equal(ChatIntent.Troubleshoot, reply.Intent);
        Assert.Contains(reply.Steps, s => s.StartsWith("The button is greyed out"));
    }

    [Fact]
    public void A_help_session_opens_and_a_chosen_group_starts_its_tour()
    {
        var (tools, _, guidance, _) = Shipped.Load();
        var help = new HelpSession(tools, new PetPreferences(), guidance: guidance);

        Assert.Contains(help.Open().Choices, c => c.Id == "learn");
        Assert.Contains(help.Choose("learn").Prompt.Choices, c => c.Id == "tourpick");
        Assert.Contains(help.Choose("tourpick").Prompt.Choices, c => c.Id == "tourcat:Patterns");
        Assert.Contains(help.Choose("tourcat:Patterns").Prompt.Choices, c => c.Id == "tourgrp:Patterns");
        var step = help.Choose("tourgrp:Patterns");

        Assert.Equal(HelpAction.StartTour, step.Action);
        Assert.Equal(tools.InCategory("Patterns").Select(t => t.Id), step.TourTools);
        Assert.False(help.IsOpen);
    }

    [Fact]
    public void A_tutorial_is_started_stepped_and_resumed_where_it_was_left()
    {
        var (_, _, guidance, _) = Shipped.Load();
        var preferences = new PetPreferences();
        var tutorial = guidance.FindTutorial("first-pattern");
        var runner = new TutorialRunner(preferences);

        Assert.Equal(tutorial.Steps[0], runner.Start(tutorial));
        Assert.Equal(tutorial.Steps[1], runner.Next());
        runner.Pause();

        var later = new TutorialRunner(preferences);
        Assert.Same(tutorial, later.Resumable(guidance));
        Assert.Equal(tutorial.Steps[1], later.Start(tutorial));
        Assert.Equal("Step 2 of 3", later.Position);
        Assert.Equal(tutorial.Steps[2], later.Next());
        Assert.Null(later.Next());
        Assert.True(later.IsCompleted("first-pattern"));
        Assert.Null(later.Resumable(guidance));
    }

    // The brain as PetSession builds it; its buttons pass only where the chat view's CanOffer names their kind.
    [Fact]
    public async Task A_contact_support_reply_carries_the_button_the_chat_view_offers()
    {
        var (brain, pet) = Shipped.Brain();
        using var _ = pet;
        brain.ActionAvailable = _ => true;

        var reply = await brain.AskAsync("contact support", CancellationToken.None);

        Assert.Equal(CompanionActionKind.ContactSupport, Assert.Single(reply.ActionButtons).Kind);
    }

    // The chat view binds its CanOffer (which starts with CompanionActions.IsValid) and its executor; a verified host launch stays verified.
    [Fact]
    public async Task An_open_tool_button_reaches_the_bound_ui_and_a_verified_launch_stays_verified()
    {
        var (brain, pet) = Shipped.Brain();
        using var _ = pet;
        Func<CompanionAction, bool> offer = a => CompanionActions.IsValid(a, brain.Reference);
        var launched = new List<string>();
        brain.ActionAvailable = offer;
        brain.BindCapabilityUi(offer, (a, _) =>
        {
            launched.Add(a.Target);
            return Task.FromResult(new ChatReply { Text = "Opened.", ActionVerified = true, ActionStatus = "completed" });
        });

        var reply = await brain.AskAsync("open the kinetic facade", CancellationToken.None);
        var open = Assert.Single(reply.ActionButtons, b => b.Label == "Open Kinetic Facade");
        var result = await brain.ExecuteCapabilityButtonAsync(open, CancellationToken.None);

        Assert.Equal(new[] { "kinetic-generator" }, launched);
        Assert.False(result.OperationFailed);
        Assert.True(result.ActionVerified);
    }

    [Fact]
    public async Task A_button_whose_action_awaits_a_choice_of_two_approvals_shows_both()
    {
        var (brain, pet) = Shipped.Brain();
        using var _ = pet;
        Func<CompanionAction, bool> offer = a => CompanionActions.IsValid(a, brain.Reference);
        brain.ActionAvailable = offer;
        brain.BindCapabilityUi(offer, (a, _) => Task.FromResult(new ChatReply
        {
            Text = "Which one?", ActionStatus = "awaiting_approval",
            ActionButtons = [new("capability", "First", CompanionActionKind.Capability, "a"), new("capability", "Second", CompanionActionKind.Capability, "b")]
        }));

        var reply = await brain.AskAsync("open the kinetic facade", CancellationToken.None);
        var result = await brain.ExecuteCapabilityButtonAsync(Assert.Single(reply.ActionButtons, b => b.Label == "Open Kinetic Facade"), CancellationToken.None);

        Assert.Equal(new[] { "First", "Second" }, result.ActionButtons.Select(b => b.Label));
    }
}
