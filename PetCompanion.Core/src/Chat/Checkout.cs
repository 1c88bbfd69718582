using System;
using System.Collections.Generic;
using System.Linq;

namespace PetCompanion.Core.Chat;

/// <summary>One reviewed checkout page for a catalogued product.</summary>
public sealed record CheckoutOption(string Id, string Label, string Url);

/// <summary>
/// The one reviewed set of purchase destinations. Adding a destination means
/// adding it here and re-reviewing it, by design.
/// </summary>
public static class CheckoutCatalog
{
    /// <summary>
    /// Every reviewed destination shares this one page; the options below differ only in query
    /// string, so changing it moves every checkout link at once.
    /// </summary>
    private const string Page = "https://plugin-store.example/ai-suite-checkout.html";

    /// <summary>AI Pixels granted by the Starter Pack.</summary>
    public const int StarterPackPixels = 300;

    /// <summary>Starter Pack price in US dollars.</summary>
    public const decimal StarterPackUsd = 5m;

    /// <summary>Checkout page for the Starter Pack.</summary>
    public static string StarterPackUrl => Page + "?plan=starter-pack";

    /// <summary>URL for an AI Suite plan, optionally with Revit tools added.</summary>
    public static string CheckoutUrl(AiSuitePlan plan, bool withTools) =>
        "https://plugin-store.example/ai-suite-checkout.html?plan=" +
        (withTools && plan.ToolkitId is { } id ? id : plan.Id);

    /// <summary>
    /// A subscription plan is selected by its plan id alone; the id doubles as the query value, so
    /// it must stay URL-safe as written.
    /// </summary>
    private static CheckoutOption Plan(string id, string label) =>
        new(id, label, Page + "?plan=" + id);

    /// <summary>
    /// A one-time bundle is selected by price id, and the label is escaped because it carries
    /// spaces and dashes; the price id is appended as it stands.
    /// </summary>
    private static CheckoutOption Bundle(string id, string label, string price) =>
        new(id, label,
            Page + "?price=" + price + "&label=" + Uri.EscapeDataString(label));

    /// <summary>The checkout option with this id, or null when there is none.</summary>
    public static CheckoutOption? Find(string id) =>
        Options.FirstOrDefault(p => p.Id == id);

    /// <summary>The checkout page deep links. Subscription plans are selected
    /// by plan id (?plan=); the one-time bundles are selected by price id
    /// (?price=) with a human label. The Starter Pack stays first.</summary>
    public static IReadOnlyList<CheckoutOption> Options { get; } = new[]
    {
        Plan("starter-pack", "Starter Pack — 300 AI Pixels, one-time"),
        Plan("creator", "AI Suite Creator — monthly, no modeling tools"),
        Plan("creator-toolkit", "Creator + Toolkit — monthly"),
        Plan("studio", "AI Suite Studio — monthly, no modeling tools"),
        Plan("studio-toolkit", "Studio + Toolkit — monthly"),
        Plan("infinite", "Infinite — monthly, modeling tools included"),
        Plan("modeling-solo", "Modeling Tools Solo — monthly, no AI"),
        Plan("modeling-team", "Modeling Tools Team — monthly, no AI"),
        Plan("modeling-enterprise", "Modeling Tools Enterprise — monthly, no AI"),
        Bundle("modify-solo", "Modify Bundle Solo — lifetime",
               "pri_01kfrdmc6tb4sabx950xyfqhv4"),
        Bundle("modify-team", "Modify Bundle Team — lifetime",
               "pri_01kfrdn7wht168vj4xwgpxgp7s"),
        Bundle("modify-enterprise", "Modify Bundle Enterprise — lifetime",
               "pri_01kfrdpp6nvw8erq6r16001aeb"),
        Bundle("generate-solo", "Generate Bundle Solo — lifetime",
               "pri_01kmwzc2mtgmg0kh8jm1e50q6d"),
        Bundle("generate-team", "Generate Bundle Team — lifetime",
               "pri_01kmwzcw9pf7m2jye5qc4yvktd"),
        Bundle("generate-enterprise", "Generate Bundle Enterprise — lifetime",
               "pri_01kmwzg0ff5k3xc3s38fy5tv9r"),
        Bundle("ultimate-solo", "Ultimate Suite Solo — lifetime",
               "pri_01kfwjwk1cxxy56v0gnw0ha8d9"),
        Bundle("ultimate-team", "Ultimate Suite Team — lifetime",
               "pri_01kfwjynx14q4k6vmseqkr2bfr"),
        Bundle("ultimate-enterprise", "Ultimate Suite Enterprise — lifetime",
               "pri_01kfwjzrmtt9ztjbhpqx0fsyst"),
    };

    /// <summary>The AI Suite plans: a paid plan carrying its Pixel grant,
    /// optionally with the paired Revit toolkit
    /// (<see cref="AiSuitePlan.ToolkitId"/>). Creator $20 = 1,500; Studio
    /// $50 = 4,000; Infinite $100 = 10,000; each +$10 to add the toolkit.
    /// Infinite has no toolkit pairing and carries the tools itself.</summary>
    public static IReadOnlyList<AiSuitePlan> AiSuitePlans { get; } = new[]
    {
        new AiSuitePlan("creator", "Creator", 20m, 1500, "creator-toolkit",
            10m, false, "Everyday use"),
        new AiSuitePlan("studio", "Studio", 50m, 4000, "studio-toolkit",
            10m, false, "Daily use"),
        new AiSuitePlan("infinite", "Infinite", 100m, 10000, null, 0m, true,
            "Heavy use"),
    };
}

/// <summary>An AI Suite site product: <see cref="MonthlyUsd"/> is the monthly
/// price; <see cref="Pixels"/> the monthly grant when that product covers AI.
/// The paired toolkit is a separate monthly subscription
/// (<see cref="ToolkitAddUsd"/> on top of the product price).</summary>
public sealed record AiSuitePlan(string Id, string Name, decimal MonthlyUsd,
    int Pixels, string? ToolkitId, decimal ToolkitAddUsd, bool ToolsIncluded,
    string Pitch)
{
    /// <summary>Monthly price, including the toolkit when asked and the
    /// product can be paired.</summary>
    public decimal PriceUsd(bool withTools) =>
        MonthlyUsd + (withTools && ToolkitId != null ? ToolkitAddUsd : 0m);
}
