using Tortabex.Pet;
using Tortabex.Pet.ToolSettings;
using Xunit;

namespace Pixy.Tests;

public class PetHostTests
{
    static object Values(string name) => name switch
    {
        "width" => 3.0,
        "area" => "605,44 m²",
        "room" => "kitchen",
        _ => throw new FormatException("unknown " + name),
    };

    [Fact]
    public void PetFormula_EvaluatesAPlaceholderExpression()
    {
        var formula = new PetFormula("round({width} * 2.5 + 1, 1)");

        Assert.Equal(8.5, formula.Evaluate(Values));
        Assert.Equal(new[] { "width" }, formula.Parameters);
    }

    // The language's rules: precedence and functions, numbers read from text, text joined by +,
    // if() taking one branch, and the errors it raises.
    [Fact]
    public void PetFormula_Rules()
    {
        Assert.Equal(7.0, new PetFormula("1 + 2 * 3").Evaluate(Values));
        Assert.Equal(true, new PetFormula("{area} > 600 and not ({width} == 4)").Evaluate(Values));
        Assert.Equal("KITCHEN 3", new PetFormula("upper({room}) + ' ' + {width}").Evaluate(Values));
        Assert.Equal("big", new PetFormula("if({width} >= 3, 'big', 'small')").Evaluate(Values));
        Assert.Equal("3", PetFormula.Text(3.0000000001));

        Assert.Throws<FormatException>(() => new PetFormula("{width} / 0").Evaluate(Values));
        Assert.Throws<FormatException>(() => new PetFormula("1 2").Evaluate(Values));
        Assert.Throws<FormatException>(() => new PetFormula("   "));
        Assert.Throws<FormatException>(() => new PetFormula("'open"));
    }

    // Prose with braces that is no expression is rendered as a template: each simple placeholder
    // is substituted and the rest of the text stays.
    [Fact]
    public void PetFormula_RendersProseAsATemplate()
    {
        var formula = new PetFormula("The {room} is {width} wide");

        Assert.Equal("The kitchen is 3 wide", formula.EvaluateOrTemplate(Values));
    }

    // A setting is found by its key first, then by a key or label written differently; a name
    // two labels share finds nothing, so the caller refuses rather than writing the wrong one.
    [Fact]
    public void ToolSchema_FindsASettingByKeyOrLabel()
    {
        var schema = new ToolSchema("array", "Array", "",
            SettingDef.Integer("count_x", "Count", "", 2, 100, ""),
            SettingDef.Number("spacing_x", "Spacing", "m", 0.1, 100000, ""),
            SettingDef.Number("spacing_y", "Spacing", "m", 0.1, 100000, ""),
            SettingDef.Toggle("edge", "Edge confine", ""));

        Assert.Equal("count_x", schema.Find("COUNT_X")!.Key);
        Assert.Equal("count_x", schema.Find("count")!.Key);
        Assert.Equal("edge", schema.Find("edge-confine")!.Key);
        Assert.Null(schema.Find("spacing"));
        Assert.Null(schema.Find(" - "));
        Assert.Equal(SettingKind.Integer, schema.Find("Count-X")!.Kind);
    }

    // A pet launch of a tool window is reserved once while it is being established, claimed once by
    // the tool's own start, and free again once it has ended.
    [Fact]
    public void WindowLaunchState_ReservesAndClaimsALaunchOnce()
    {
        var launch = WindowLaunchState.Reserve("pet-test-window", " Pet Test Window ");

        Assert.NotNull(launch);
        Assert.Null(WindowLaunchState.Reserve("pet-test-window", "Pet Test Window"));
        Assert.Same(launch, WindowLaunchState.Claim("Pet Test Window"));
        Assert.Null(WindowLaunchState.Claim("Pet Test Window"));

        launch!.Set(WindowLaunchState.Outcomes.TaskFailed, "stopped");
        Assert.False(launch.Read().Establishing);
        Assert.NotNull(WindowLaunchState.Reserve("pet-test-window", "Pet Test Window"));
    }

    // A native interaction blocks a second launch of its tool while it starts, runs, or waits for
    // its result dialog to close; an outcome nobody posted does not block; a replaced attempt's
    // late updates change nothing.
    [Fact]
    public void InteractiveToolLifecycle_BlocksALaunchWhileItsOperationIsLive()
    {
        const string id = "pet-test-interactive";
        Assert.True(InteractiveToolLifecycle.TryReserve(id, out var first, out _));
        Assert.False(InteractiveToolLifecycle.TryReserve(id, out _, out var live));
        Assert.True(live!.BlocksLaunch);

        first.Running();
        first.Completed("done");
        Assert.True(InteractiveToolLifecycle.Read(id)!.BlocksLaunch);
        first.Dispose();
        Assert.Equal(InteractiveToolStates.Completed, InteractiveToolLifecycle.Read(id)!.State);
        Assert.False(InteractiveToolLifecycle.Read(id)!.BlocksLaunch);

        Assert.True(InteractiveToolLifecycle.TryReserve(id, out var second, out _));
        first.Failed("late");
        Assert.Equal(InteractiveToolStates.Starting, InteractiveToolLifecycle.Read(id)!.State);
        second.Uncertain();
        Assert.False(InteractiveToolLifecycle.Read(id)!.BlocksLaunch);
        second.Posted();
        Assert.True(InteractiveToolLifecycle.Read(id)!.BlocksLaunch);
    }

}

// The cloud link adopts only a token that came through sign-in: one from the environment leaves
// the pet signed out, and a compile is refused before anything is posted.
[Collection("Cloud endpoint")]
public class PetCloudLinkTests
{
    [Fact]
    public async Task PetCloudLink_RefusesATokenFromTheEnvironment()
    {
        string? before = Environment.GetEnvironmentVariable(DalvaLia.Core.Settings.PublishTokenEnvVar);
        Environment.SetEnvironmentVariable(DalvaLia.Core.Settings.PublishTokenEnvVar, "token-from-the-environment");
        try
        {
            var link = new PetCloudLink();

            Assert.False(link.SignedIn);
            Assert.Equal(PetCompanion.Core.Ai.PetCloudAvailability.SignedOut, await link.ProbeAsync(CancellationToken.None));
            var refused = await Assert.ThrowsAsync<PetCompanion.Core.Ai.PetCloudException>(
                () => link.SendAsync(new System.Text.Json.Nodes.JsonObject { ["character_id"] = "c1" }, CancellationToken.None));
            Assert.Equal(401, refused.Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable(DalvaLia.Core.Settings.PublishTokenEnvVar, before);
        }
    }
}

