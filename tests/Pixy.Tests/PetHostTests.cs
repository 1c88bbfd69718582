using System.Reflection;
using System.Reflection.Emit;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Catalog;
using Tortabex;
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

    // ---- The pet changes a tool's settings (the path a chat request takes) ----

    static ToolSchema ArraySchema => ToolSchemas.All[ArrayToolSettings.Schema.ToolId];

    static SettingDef CountSetting => ArraySchema.Settings.First(d => d.Kind == SettingKind.Integer);

    // A tool named in any casing resolves to its own settings schema; a closed tool reads as not
    // open, with every setting of its schema; an unknown name resolves to nothing.
    [Fact]
    public async Task PixyToolSettings_ResolvesANamedToolToItsSchema()
    {
        var view = await PixyToolSettings.ReadAsync(ArrayToolSettings.Schema.ToolId.ToUpperInvariant(), CancellationToken.None);

        Assert.Equal(ArraySchema.ToolId, view!.ToolId);
        Assert.False(view.Open);
        Assert.Equal(ArraySchema.Settings.Select(d => d.Key), view.Settings.Select(v => v.Key));
        Assert.Null(await PixyToolSettings.ReadAsync("no-such-tool", CancellationToken.None));
    }

    // A change asked for in chat is proposed against the schema, then applied once: for a closed
    // tool it is kept for the tool to take when it opens, and described in the tool's own words.
    [Fact]
    public async Task PixyToolSettings_WritesAChatChangeIntoTheToolsSettings()
    {
        var def = CountSetting;
        var proposal = await PixyToolSettings.ProposeAsync(ArraySchema.ToolId,
            new Dictionary<string, string> { [def.Key] = "5" }, CancellationToken.None);

        Assert.True(proposal.HasChanges);
        Assert.Equal(new[] { def.Label + ": 5 " + def.Unit }, proposal.Changes);

        var applied = await PixyToolSettings.ApplyAsync(proposal.ProposalId, CancellationToken.None);
        Assert.True(applied.Applied);
        Assert.True(applied.Deferred);
        Assert.Equal(proposal.Changes, applied.Changes);

        var again = await PixyToolSettings.ApplyAsync(proposal.ProposalId, CancellationToken.None);
        Assert.False(again.Applied);
    }

    // What a proposal refuses: a value outside the setting's range, a key the tool does not have,
    // and a value that is not a number; each is named and nothing is proposed.
    [Fact]
    public async Task PixyToolSettings_RefusesValuesTheSchemaDoesNotAllow()
    {
        var def = CountSetting;
        foreach (var (key, value, problem) in new[]
        {
            (def.Key, "500", "is outside"),
            ("no_such_setting", "1", "has no setting"),
            (def.Key, "many", "needs a number"),
        })
        {
            var proposal = await PixyToolSettings.ProposeAsync(ArraySchema.ToolId,
                new Dictionary<string, string> { [key] = value }, CancellationToken.None);

            Assert.False(proposal.HasChanges);
            Assert.Contains(proposal.Problems, p => p.Contains(problem));
        }
    }

    // A length given in millimetres or inches is converted to the setting's own unit, not taken
    // as written: 12 mm is 0.012 m and 6 in is 0.5 ft.
    [Fact]
    public void PixyToolSettings_ConvertsAGivenUnitToTheSettingsUnit()
    {
        var normalise = typeof(PixyToolSettings).GetMethod("Normalise", BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var (unit, given, expected) in new[] { ("m", "12 mm", "0.012"), ("ft", "6 in", "0.5"), ("m", "2.5", "2.5") })
        {
            var args = new object?[] { SettingDef.Number("offset", "Offset", unit, 0, 100, ""), given, null, false, null, null };
            Assert.True((bool)normalise.Invoke(null, args)!);
            Assert.Equal(expected, args[4]);
        }
    }

    // A chat answer for a choice is matched to the one choice it names, ignoring case or in part;
    // a word two choices share, or a setting that is no choice, is not guessed.
    [Fact]
    public void ToolPresets_CoercesAnAnswerToOneChoice()
    {
        var mode = SettingDef.Choice("mode", "Mode", "", "Linear", "Radial", "Grid");
        var choices = mode.Choices.ToList();

        Assert.Equal("Radial", ToolPresets.Coerce(mode, choices, "radial"));
        Assert.Equal("Linear", ToolPresets.Coerce(mode, choices, "lin"));
        Assert.Null(ToolPresets.Coerce(mode, choices, "a"));
        Assert.Null(ToolPresets.Coerce(SettingDef.Toggle("edge", "Edge", ""), new List<string>(), "on"));
    }

    // Saved presets come back as saved; presets taken over from a tool's older store never
    // replace one already saved under the same name.
    [Fact]
    public void ToolPresets_SavesAndImportsPresets()
    {
        var folder = ToolPresets.Folder;
        ToolPresets.Folder = Path.Combine(Path.GetTempPath(), "pixy-presets-" + Guid.NewGuid().ToString("N"));
        try
        {
            ToolPresets.Save("array", new List<ToolPreset> { new() { Name = "Wide", Values = new() { ["count_x"] = "8" } } });
            ToolPresets.ImportLegacy("array", new List<KeyValuePair<string, Dictionary<string, string>>>
            {
                new("Wide", new() { ["count_x"] = "2" }),
                new("Tall", new() { ["count_y"] = "6" }),
            });

            var loaded = ToolPresets.Load("array");
            Assert.Equal(new[] { "Wide", "Tall" }, loaded.Select(p => p.Name));
            Assert.Equal("8", loaded[0].Values["count_x"]);
            Assert.Empty(ToolPresets.Load("never-saved"));
        }
        finally
        {
            if (Directory.Exists(ToolPresets.Folder)) Directory.Delete(ToolPresets.Folder, true);
            ToolPresets.Folder = folder;
        }
    }

    // ---- The host inspection answers a question about the model ----

    static System.Text.Json.Nodes.JsonNode Ask(Autodesk.Revit.UI.UIApplication app, string query)
        => (System.Text.Json.Nodes.JsonNode)typeof(PetHostInspection)
            .GetMethod("Query", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, new object[] { app, System.Text.Json.Nodes.JsonNode.Parse(query)!.AsObject(), CancellationToken.None })!;

    static (Autodesk.Revit.UI.UIApplication App, List<Autodesk.Revit.DB.Floor> Floors) FloorsOnTwoLevels()
    {
        var doc = new Autodesk.Revit.DB.Document { Title = "Pet" };
        var floors = new List<Autodesk.Revit.DB.Floor>();
        using (var tx = new Autodesk.Revit.DB.Transaction(doc, "model"))
        {
            tx.Start();
            var ground = Autodesk.Revit.DB.Level.Create(doc, 0);
            ground.Name = "Level 1";
            var upper = Autodesk.Revit.DB.Level.Create(doc, 10);
            upper.Name = "Level 2";
            var type = new Autodesk.Revit.DB.FloorType(doc, "Slab", 1);
            Autodesk.Revit.DB.XYZ P(double x, double y) => new(x, y, 0);
            var outline = Autodesk.Revit.DB.CurveLoop.Create([
                Autodesk.Revit.DB.Line.CreateBound(P(0, 0), P(10, 0)), Autodesk.Revit.DB.Line.CreateBound(P(10, 0), P(10, 6)),
                Autodesk.Revit.DB.Line.CreateBound(P(10, 6), P(0, 6)), Autodesk.Revit.DB.Line.CreateBound(P(0, 6), P(0, 0))]);
            foreach (var level in new[] { ground, ground, upper })
                floors.Add(Autodesk.Revit.DB.Floor.Create(doc, [outline], type.Id, level.Id));
            tx.Commit();
        }
        Autodesk.Revit.DB.Category.GetCategory(doc, Autodesk.Revit.DB.BuiltInCategory.OST_Floors).Name = "Floors";
        var app = new Autodesk.Revit.UI.UIApplication(doc.Application);
        app.ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(doc, app);
        return (app, floors);
    }

    // "How many floors are on each level?": the floors made here are counted and grouped by the
    // level they stand on, largest group first.
    [Fact]
    public void PetHostInspection_CountsTheModelsFloorsPerLevel()
    {
        var (app, _) = FloorsOnTwoLevels();

        var answer = Ask(app, """{ "category": "floor", "group_by": "level" }""");

        Assert.Equal(3, (int)answer["total_matches"]!);
        Assert.Equal("Floors", (string)answer["category"]!);
        Assert.Equal(2, (int)answer["group_count"]!);
        Assert.Equal("Level 1", (string)answer["groups"]![0]!["name"]!);
        Assert.Equal(2, (int)answer["groups"]![0]!["count"]!);
        Assert.Equal(3, answer["elements"]!.AsArray().Count);
    }

    // "How much floor area is on each level?": each level's group carries its summed area
    // besides its count.
    [Fact]
    public void PetHostInspection_SumsAMeasurePerGroup()
    {
        var (app, floors) = FloorsOnTwoLevels();
        foreach (var floor in floors)
            new Autodesk.Revit.DB.Parameter(floor, new Autodesk.Revit.DB.InternalDefinition("Area", Autodesk.Revit.DB.SpecTypeId.Area,
                Autodesk.Revit.DB.BuiltInParameter.HOST_AREA_COMPUTED), Autodesk.Revit.DB.StorageType.Double).Set(100.0);

        var answer = Ask(app, """{ "category": "floor", "measure": "area", "group_by": "level" }""");

        Assert.Equal("Level 1", (string)answer["groups"]![0]!["name"]!);
        Assert.Equal(18.58, (double)answer["groups"]![0]!["area_m2"]!);
        Assert.Equal(9.29, (double)answer["groups"]![1]!["area_m2"]!);
    }

    // The query's targets: explicit ids are the whole target (no category filter), ids that name
    // nothing are an error, and a category the model does not hold answers with what it does hold.
    [Fact]
    public void PetHostInspection_QueryTargets()
    {
        var (app, floors) = FloorsOnTwoLevels();

        var byId = Ask(app, "{ \"ids\": \"" + floors[2].Id.Value + "\" }");
        Assert.Equal(1, (int)byId["total_matches"]!);
        Assert.Equal("Level 2", (string)byId["elements"]![0]!["level"]!);

        Assert.Equal("elements_not_found", (string)Ask(app, """{ "ids": "999999" }""")["error"]!);

        var missing = Ask(app, """{ "category": "Doors", "name": "front" }""");
        Assert.Equal("category_not_found", (string)missing["error"]!);
        Assert.Contains("Floors", missing["available"]!.AsArray().Select(n => (string)n!));
    }

    // ---- The host inspection plans an edit of the model ----

    // Filling in only the missing letters of a room: chairs in room 101 where one already carries
    // 101's letter A; the blank one gets the next free letter, not a second A.
    [Fact]
    public void PetHostInspection_LettersOnlyTheMissingPerRoomPastTheTakenOnes()
    {
        var doc = new Autodesk.Revit.DB.Document { Title = "Pet" };
        var chairs = new List<Autodesk.Revit.DB.Element>();
        using (var tx = new Autodesk.Revit.DB.Transaction(doc, "model"))
        {
            tx.Start();
            var room = doc.Create.NewRoom((Autodesk.Revit.DB.Phase)null!);
            room.Number = "101";
            var chair = new Autodesk.Revit.DB.FamilySymbol(doc, null!, "Chair");
            chair.Activate();
            foreach (var x in new[] { 0.0, 2.0 })
            {
                var e = doc.Create.NewFamilyInstance(new Autodesk.Revit.DB.XYZ(x, 0, 0), chair, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                e.Room = room;
                new Autodesk.Revit.DB.Parameter(e, new Autodesk.Revit.DB.InternalDefinition("Mark", Autodesk.Revit.DB.SpecTypeId.String.Text,
                    Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK), Autodesk.Revit.DB.StorageType.String);
                chairs.Add(e);
            }
            tx.Commit();
        }
        var taken = "101" + bva.epy.Bt() + "A";
        chairs[1].LookupParameter("Mark")!.Set(taken);
        var targets = Activator.CreateInstance(typeof(PetHostInspection).GetNestedType("Targets", BindingFlags.NonPublic)!)!;
        targets.GetType().GetField("Elements")!.SetValue(targets, chairs);
        var request = new System.Text.Json.Nodes.JsonObject { [bva.epy.BDs()] = "Mark", [bva.epy.Bqm()] = bva.epy.Bru() };

        var plan = typeof(PetHostInspection).GetMethod("PlanNumbers", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { doc, targets, request, true })!;
        var preview = (string)plan.GetType().GetField("Item1")!.GetValue(plan)!;

        Assert.Contains("• 101" + bva.epy.Bt() + "B", preview);
        Assert.DoesNotContain("• " + taken, preview);
    }

    // ---- The pet opens a tool by its ribbon id: the catalogue names the buttons App makes ----

    // OnStartup starts WPF, so it cannot run here: its code is read instead. Each AddButton call
    // gets typeof(command) and then the caption, and AddButton names the button command.Name.
    static Dictionary<string, string> AppButtons()
    {
        var startup = typeof(App).GetMethod(nameof(App.OnStartup))!;
        int addButton = typeof(App).GetMethod("AddButton", BindingFlags.NonPublic | BindingFlags.Static)!.MetadataToken;
        var codes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)!).ToDictionary(o => o.Value);
        var il = startup.GetMethodBody()!.GetILAsByteArray()!;
        var buttons = new Dictionary<string, string>();
        int type = 0, command = 0;
        string caption = "";
        for (int i = 0; i < il.Length;)
        {
            var op = codes[il[i] == 0xFE ? (short)(0xFE00 | il[++i]) : il[i]];
            int token = ++i + 4 <= il.Length ? BitConverter.ToInt32(il, i) : 0;
            if (op == OpCodes.Ldtoken) type = token;
            else if (op == OpCodes.Ldstr) (caption, command) = (startup.Module.ResolveString(token), type);
            else if (op == OpCodes.Call && token == addButton)
                buttons.Add(startup.Module.ResolveType(command).Name, caption);
            i += op.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineSwitch => 4 + 4 * token,
                _ => 4,
            };
        }
        return buttons;
    }

    // Every tool in pet-tools.json, read as the pet reads it, names a button App makes: its id,
    // caption, and the tab and panel App puts it on.
    [Fact]
    public void EveryCatalogueToolIsAButtonAppMakes()
    {
        var problems = new List<string>();
        var tools = ToolCatalog.Load(Path.Combine(PetAssets.DefaultDirectory, "pet-tools.json"), problems);
        var buttons = AppButtons();

        Assert.Empty(problems);
        Assert.NotEmpty(tools.Tools);
        foreach (var tool in tools.Tools)
        {
            Assert.True(buttons.TryGetValue(tool.RibbonId, out var caption), tool.Id + ": no button " + tool.RibbonId);
            Assert.Equal(caption!.Replace('\n', ' '), tool.Name);
            Assert.Equal(Tab.Name + " › " + Tab.Name, tool.RibbonPath);
        }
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

