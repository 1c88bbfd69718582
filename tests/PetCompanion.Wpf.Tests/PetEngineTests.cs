using PetCompanion.Core.Animation;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Messages;
using PetCompanion.Wpf.Companion;
using Xunit;

public class PetEngineTests
{
    private static PetEngine Engine(GreetingPolicy greeting) =>
        new(new PetConfig(), MessageCatalog.CreateDefault(), greeting, NullLog.Instance, AnimationLibrary.Empty, TimeSpan.FromSeconds(4));

    [Fact]
    public void Opening_greets_once_per_interval_and_says_the_greeting_until_it_times_out()
    {
        var engine = Engine(new GreetingPolicy(TimeSpan.FromHours(2)));
        var now = DateTimeOffset.Now;

        engine.OnPanelOpened(now);
        Assert.Equal(PetState.Greeting, engine.Machine.Current);
        Assert.Equal("greeting", engine.Messages.CurrentKey);

        engine.Tick(TimeSpan.FromSeconds(5));
        Assert.Equal(PetState.Idle, engine.Machine.Current);
        Assert.Null(engine.Messages.CurrentText);

        engine.OnPanelOpened(now.AddMinutes(5));
        Assert.Equal(PetState.Idle, engine.Machine.Current);
    }

    [Fact]
    public void A_walk_starts_and_ends_with_the_move()
    {
        var engine = Engine(new GreetingPolicy(TimeSpan.Zero));
        engine.BeginMove(-1);
        Assert.Equal(PetState.Walking, engine.Machine.Current);
        engine.EndMove();
        Assert.Equal(PetState.Idle, engine.Machine.Current);
    }
}
