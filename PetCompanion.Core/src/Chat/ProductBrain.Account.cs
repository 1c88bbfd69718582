/*
 * Answers account, purchase and in-host action questions for the companion chat. It turns results
 * from optional sources (account, pixel balance, host inspection and execution) into ChatReply or
 * Direct values that carry offerable buttons. The Read*Async helpers wrap each source in a timeout
 * and turn any failure, except the caller's own cancellation, into null, so callers treat null as
 * "couldn't tell". Purchase flows consult a verified account first and offer checkout only when no
 * active suite already covers the product family. Execution, settings and revert entry points
 * check that the host implements the needed interface and that the id has the right shape, then
 * map report flags onto OperationFailed, ActionVerified and ActionStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
	/// <summary>The tool a question like "what does it do" points at: the one understood, the one
	/// named, or the one she answered about last.</summary>
	private ToolEntry LockedSubject(string question, Understanding u)
	{
		// Returns null unless a reference catalog and host inspection both exist and the question
		// matches LockWords, so pronoun-style questions are only resolved when there is something
		// to inspect.
		if (Reference == null || HostInspection == null || !LockWords.IsMatch(question))
			return null;

		// Lookup order is the tool id from the understanding, then the first tool the index finds
		// mentioned in the question, then the last tool answered about; a null _index skips the
		// middle step.
		ToolEntry tool = !string.IsNullOrEmpty(u?.ToolId) ? Reference.Tools.Find(u.ToolId) : null;
		if (tool == null)
		{
			tool = _index?.Mentioned(question).FirstOrDefault();
			if (tool == null)
			{
				if (_lastTool == null)
					return null;
				// Find can still return null if the remembered id is not in the catalog, and that
				// null is returned as is.
				tool = Reference.Tools.Find(_lastTool);
			}
		}
		return tool;
	}

	/// <summary>Whether a suite covers a tool; null when that can't be told.</summary>
	private static bool? Includes(LicenseSuite suite, ToolEntry tool)
	{
		// Three-valued result: true means covered, false means definitely not, and null means the
		// category and name don't settle it. Bundles are judged by tool category and
		// single-product suites by tool name.
		switch (suite)
		{
			// Ultimate confirms Generate and Modify tools but returns null, not false, for any
			// other category.
			case LicenseSuite.Ultimate:
				if (tool.Category is "Generate" or "Modify")
					return true;
				return null;
			case LicenseSuite.Generate:
				if (tool.Category == "Generate")
					return true;
				if (tool.Category == "Modify")
					return false;
				return null;
			case LicenseSuite.Modify:
				if (tool.Category == "Modify")
					return true;
				if (tool.Category == "Generate")
					return false;
				return null;
			case LicenseSuite.Unknown:
				return null;
			default:
				// Spaces are removed from the tool name before comparing its prefix with the enum
				// name, so suite Fin and tool "Fin Generator" give "FinGenerator", which starts
				// with "Fin", so the result is true. Image also matches a plain "Image" name
				// prefix.
				if (tool.Name.Replace(" ", "").StartsWith(suite.ToString(), StringComparison.OrdinalIgnoreCase)
					|| suite == LicenseSuite.Image && tool.Name.StartsWith("Image", StringComparison.OrdinalIgnoreCase))
					return true;
				// A Generate or Modify tool whose name didn't match belongs to another product, so
				// the answer is false; any other category stays unknown.
				if (tool.Category is "Generate" or "Modify")
					return false;
				return null;
		}
	}

	private async Task<Direct> PurchaseAsync(PurchaseIntent.Match product, CancellationToken cancel)
	{
		// Stored before any await so a later follow-up can refer to this product even if the
		// account read fails.
		_lastProduct = product;
		// Family comes from the match or is derived from the product id; with neither, the account
		// check below is skipped.
		string family = product.Family ?? (product.ProductId != null ? PurchaseIntent.FamilyOf(product.ProductId) : null);

		if (family != null && AccountSource != null)
		{
			AccountContext account = await ReadAccountAsync(cancel);
			// Only a verified inventory can prove coverage; null, signed-out or unverified lookups
			// fall through to the checkout offer.
			if (account != null && account.State == AccountLookupState.VerifiedInventory)
			{
				// For example, an active Ultimate licence and a request for a Generate family
				// product produce the "don't need to buy" answer with the account button instead
				// of checkout.
				LicenseSuite? covering = AccountAnswers.AlreadyCovers(account.Licenses, family, DateTimeOffset.UtcNow);
				if (covering is LicenseSuite suite)
				{
					CompanionAction[] accountButtons = Buttons("account");
					// The second argument is a first-person note of what was said, kept separate
					// from the customer-facing text.
					return new Direct(
						Answer($"You don't need to buy this. Your account already has an active **{SuiteName(suite)}**, which includes {AccountAnswers.Coverage(suite)}. "
							+ "If those tools look locked, open User Account to check this computer's activation.").WithButtons(accountButtons),
						"I told the user their active " + SuiteName(suite) + " already covers what they wanted to buy.",
						null,
						false);
				}
			}
		}

		// A single resolved product gets one checkout; an unresolved family offers each of its
		// choices.
		IReadOnlyList<string> ids = product.ProductId != null ? new[] { product.ProductId } : product.Choices;
		// Unresolved (null) actions are dropped by OfType and actions Offerable rejects are
		// dropped by Where; at most three buttons remain.
		CompanionAction[] checkout = ids
			.Select(id => CompanionActions.Resolve("checkout", id, Reference))
			.OfType<CompanionAction>()
			.Where(Offerable)
			.Take(3)
			.ToArray();

		// The family text lists every choice as a bullet through Label, including choices whose
		// buttons were dropped.
		string text = product.ProductId != null
			? "Here's the checkout for **" + Label(product.ProductId) + "**. You'll see the price and pay on the Tortabex store; nothing is charged from here."
			: "The " + Titled(product.Family) + " comes in three sizes. Pick one to open its checkout:\n" + string.Join("\n", ids.Select(id => "• " + Label(id)));
		// With no button left, the text points to the store so the reply still gives a way to buy.
		if (checkout.Length == 0)
			text += "\nI can't open the store from here, but you'll find it at shop.example.";

		return new Direct(
			Answer(text).WithButtons(checkout),
			"I offered the checkout button for " + string.Join(", ", ids.Select(Label)) + ".",
			null,
			false);
	}

	private Direct PlanChoices(CompanionRoute route)
	{
		// Pixel purchases list the one-time pack before two plans; otherwise three monthly plans
		// are listed. Unlike PurchaseAsync there is no account check and no three-button cap.
		bool pixels = route == CompanionRoute.PixelPurchase;
		string[] ids = pixels ? new[] { "starter-pack", "creator", "studio" } : new[] { "creator", "studio", "infinite" };
		string intro = pixels
			? "You can add AI Pixels with a one-time Starter Pack, or get a monthly allowance with an AI plan:"
			: "AI Suite plans are monthly. Pick one to open its checkout:";

		CompanionAction[] checkout = ids
			.Select(id => CompanionActions.Resolve("checkout", id, Reference))
			.OfType<CompanionAction>()
			.Where(Offerable)
			.ToArray();

		string text = intro + "\n" + string.Join("\n", ids.Select(id => "• " + Label(id)));
		if (checkout.Length == 0)
			text += "\nI can't open the store from here, but you'll find it at shop.example.";

		return new Direct(
			Answer(text).WithButtons(checkout),
			"I listed the AI purchase options with checkout buttons: " + string.Join(", ", ids.Select(Label)) + ".",
			null,
			false);
	}

	/// <summary>
	/// Falls back to the raw id when the checkout catalog has no entry, so a label is never null
	/// for a non-null id.
	/// </summary>
	private static string Label(string id) => CheckoutCatalog.Find(id)?.Label ?? id;

	/// <summary>
	/// Unlisted families pass through unchanged; a null family yields null, which string
	/// concatenation treats as empty.
	/// </summary>
	private static string Titled(string family) => family switch
	{
		"modify" => "Modify Bundle",
		"generate" => "Generate Bundle",
		"ultimate" => "Ultimate Suite",
		"modeling" => "Modeling Tools plan",
		_ => family,
	};

	/// <summary>
	/// The account read gets 18 seconds. On success the lookup is recorded in State before
	/// returning, so the shared state reflects only completed reads.
	/// </summary>
	private async Task<AccountContext> ReadAccountAsync(CancellationToken cancel)
	{
		if (AccountSource == null)
			return null;
		try
		{
			AccountContext context = await AccountSource.ReadAsync(cancel).WaitAsync(TimeSpan.FromSeconds(18), cancel);
			State.RecordLookup(context);
			return context;
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			// Rethrows only when the caller's token was cancelled; a WaitAsync timeout or any
			// other failure falls to the catch below.
			throw;
		}
		catch
		{
			// Null means the account couldn't be read; callers must not read it as signed out or
			// as having no licences.
			return null;
		}
	}

	private async Task<PixelBalanceSummary> ReadPixelsAsync(CancellationToken cancel)
	{
		if (PixelSource == null)
			return null;
		try
		{
			// Same pattern as the account read with a 15-second limit, but nothing is recorded in
			// State.
			return await PixelSource.ReadAsync(cancel).WaitAsync(TimeSpan.FromSeconds(15), cancel);
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Resolves each id with an empty argument; unresolved actions and those Offerable rejects are
	/// dropped.
	/// </summary>
	private CompanionAction[] Buttons(params string[] ids) =>
		ids.Select(id => CompanionActions.Resolve(id, "", Reference))
			.OfType<CompanionAction>()
			.Where(Offerable)
			.ToArray();

	/// <summary>
	/// Same filtering as the id-only overload, but each action carries its own argument.
	/// </summary>
	private CompanionAction[] Buttons(params (string Id, string Argument)[] actions) =>
		actions.Select(a => CompanionActions.Resolve(a.Id, a.Argument, Reference))
			.OfType<CompanionAction>()
			.Where(Offerable)
			.ToArray();

	private async Task<SelectionInspection> ReadSelectionAsync(bool parameters, CancellationToken cancel)
	{
		if (HostInspection == null)
			return null;
		try
		{
			// The parameters flag is passed through so the host also reads element parameters;
			// 15-second limit.
			return await HostInspection.ReadSelectionAsync(parameters, cancel).WaitAsync(TimeSpan.FromSeconds(15), cancel);
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			return null;
		}
	}

	private async Task<AccessInspection> ReadRibbonAsync(CancellationToken cancel)
	{
		if (HostInspection == null)
			return null;
		try
		{
			// Access state is read with a 10-second limit and the same null-on-failure rule.
			return await HostInspection.ReadAccessAsync(cancel).WaitAsync(TimeSpan.FromSeconds(10), cancel);
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Unlike Buttons, this doesn't filter by Offerable: it sanitizes the reply, then attaches
	/// every action that resolves.
	/// </summary>
	private ChatReply Controls(ChatReply reply, params string[] ids) =>
		CustomerReply.Sanitize(reply).WithButtons(
			ids.Select(id => CompanionActions.Resolve(id, "", Reference))
				.OfType<CompanionAction>()
				.ToArray());

	/// <summary>
	/// The fallback only sanitizes; no buttons are added.
	/// </summary>
	public ChatReply CompleteFallback(ChatReply reply) => CustomerReply.Sanitize(reply);

	/// <summary>Every control name that really exists: the host's ribbon and panels, her own
	/// window, the catalogued tools and whatever buttons she is offering.</summary>
	private HashSet<string> KnownControls(IEnumerable<CompanionAction> offered)
	{
		// Case-insensitive, so "open account" in a reply matches "Open Account".
		var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"Tortabex", "Revit", "Architecture", "Structure", "Steel", "Precast", "Systems", "Insert", "Annotate", "Analyze",
			"Massing & Site", "Collaborate", "View", "Manage", "Add-Ins", "Modify", "Generate", "AI Suite", "Properties",
			"Project Browser", "Quick Access", "Options", "Send", "New topic", "New chat", "Contact Support", "Chat History",
			"Settings", "How to use", "Where is it", "Finish", "Cancel", "Select", "Open Account", "Open Settings",
			"Open Chat History", "Show on Ribbon", "Show Instructions", "View Instructions", "Retry Diagnosis",
			"Inspect Selected Element", "View Element Parameters", "Suggest This to the Tortabex Team", "Send to the Tortabex team",
			"User Account", "Support", "Services", "Explain What I Hover Over", "Explain on hover", "Edit Type", "Apply", "OK",
		};

		if (Reference != null)
		{
			// Each catalogued tool adds its name, the two button phrasings built from it, and its
			// category.
			foreach (ToolEntry tool in Reference.Tools.Tools)
			{
				known.Add(tool.Name);
				known.Add("Open " + tool.Name);
				known.Add("Walk Me Through " + tool.Name);
				known.Add(tool.Category);
			}
		}

		// Labels of buttons offered with this reply count as real, so the reply may name them.
		foreach (CompanionAction action in offered)
			known.Add(action.Label);

		return known;
	}

	/// <summary>The sentences of a reply that name a control which doesn't exist.</summary>
	private IReadOnlyList<string> InventedControls(string text, IEnumerable<CompanionAction> offered)
	{
		HashSet<string> known = KnownControls(offered);
		// Splits after ., ! or ? followed by whitespace, and at every newline, so each piece is
		// roughly one sentence or line.
		return Regex.Split(text, @"(?<=[.!?])\s+|\n")
			.Where(sentence => NamedControl.Matches(sentence).Any(m =>
			{
				// A leading article or click phrase is stripped so "Click the Settings" is looked
				// up as "Settings".
				string name = Regex.Replace(m.Groups["name"].Value, @"^(?:The|A|An|Your|This|That|Open the|Click the|Press the)\s+", "", RegexOptions.IgnoreCase).Trim();
				// A name passes if it is known exactly, ends with a space plus a known name
				// ("Model Options" ends with " Options"), or is "the " plus one. A sentence is
				// returned when any name it contains fails all three checks.
				return !known.Contains(name)
					&& !known.Any(k => name.EndsWith(" " + k, StringComparison.OrdinalIgnoreCase) || name.Equals("the " + k, StringComparison.OrdinalIgnoreCase));
			}))
			.ToArray();
	}

	public async Task<ChatReply> InspectAccessAsync(CancellationToken cancel)
	{
		bool failed = false;
		string text;
		try
		{
			// Throwing here sends a missing host into the same failure reply as a read error.
			if (HostInspection == null)
				throw new InvalidOperationException();

			AccessInspection access = await HostInspection.ReadAccessAsync(cancel);
			// PanelLines summarizes tools within _inspectionScope; an empty result gets a
			// wait-and-retry message rather than being reported as no access.
			IReadOnlyList<string> lines = AccessSummary.PanelLines(access.Tools, _inspectionScope);
			text = lines.Count == 0
				? "I couldn't see any Tortabex buttons to check yet. Give Revit a few seconds after opening, then try again."
				: "On this computer right now:\n" + string.Join("\n", lines);
			// Added even to a successful listing, since tools can be unavailable because no
			// project is open rather than because of licensing.
			if (!access.HasDocument)
				text += "\nOpen a project first: most Tortabex tools stay unavailable with no project open.";
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			failed = true;
			text = "The current access state could not be read. Revit may be busy. Retry Diagnosis when it is ready, or open Account. No access or plan conclusion was established.";
		}

		// Both outcomes get the account and inspect-access controls so the user can check again.
		return Controls(new ChatReply { Text = text, OperationFailed = failed }, "account", "inspect-access");
	}

	public async Task<ChatReply> ApplyToolSettingsAsync(string proposalId, CancellationToken cancel)
	{
		// The type pattern both checks that the host supports settings and binds it; the id shape
		// is checked before any call.
		if (HostInspection is not ICompanionToolSettings settings || !ToolSettingsIds.IsProposalId(proposalId))
			return new ChatReply { Text = "I can't fill in tool settings here.", OperationFailed = true };

		ToolSettingsApplyResult result = await settings.ApplyAsync(proposalId, cancel);
		if (!result.Applied)
			return new ChatReply { Text = result.Problem ?? "Those settings couldn't be applied. Nothing was changed.", OperationFailed = true };

		// At most 12 changes are listed, each as a bullet; none gives an empty string.
		string changes = result.Changes.Count == 0 ? "" : "\n• " + string.Join("\n• ", result.Changes.Take(12));
		string text = result.Deferred
			? $"Saved for {result.ToolName}: they fill in as soon as you open it.{changes}\n\nNothing is generated until you press its own button."
			: $"Filled in {result.ToolName}.{changes}\n\nCheck the preview, then press the tool's own button when you're happy. Nothing has been generated yet.";
		if (!string.IsNullOrEmpty(result.Problem))
			text += "\n\n" + result.Problem;

		// Verified only when applied at once with no problem. Deferred maps to "requested" and not
		// failed, an immediate apply with a problem maps to "unverified" and failed, and a clean
		// apply maps to "applied".
		bool verified = !result.Deferred && string.IsNullOrEmpty(result.Problem);
		return new ChatReply
		{
			Text = text,
			ActionVerified = verified,
			ActionStatus = result.Deferred ? "requested" : verified ? "applied" : "unverified",
			OperationFailed = !result.Deferred && !verified,
		};
	}

	public async Task<ChatReply> RunPlanAsync(string planId, CancellationToken cancel)
	{
		if (HostInspection is not ICompanionExecution execution || !ExecutionIds.IsPlanId(planId))
			return new ChatReply { Text = "I can't run tools here.", OperationFailed = true };

		ExecutionReport report = await execution.RunAsync(planId, cancel);
		var lines = new List<string>();

		// Checked first because a run cancelled after dispatch may already have changed the model;
		// the counts show how much.
		if (report.Cancelled && report.Ran)
		{
			return new ChatReply
			{
				Text = "The run was cancelled after dispatch. " + Counts(report) + ". " + string.Join(" ", report.Problems),
				OperationFailed = true,
				ActionStatus = "cancelled",
			};
		}

		// Nothing ran: the reported problems, or a default sentence, are followed by a statement
		// that the model is unchanged.
		if (!report.Ran)
		{
			string why = report.Problems.Count > 0 ? string.Join(" ", report.Problems) : "The plan didn't run.";
			return new ChatReply
			{
				Text = (report.Cancelled ? "Cancelled before anything ran. " : "") + why + " Nothing in the model was changed.",
				OperationFailed = true,
				ActionStatus = report.Cancelled ? "cancelled" : "failed",
			};
		}

		if (report.Settings.Count > 0)
			lines.Add("Filled in " + report.ToolName + ":\n• " + string.Join("\n• ", report.Settings.Take(12)));

		// A zero total means the button was pressed without effect. For example, 2 added, 0
		// modified and 1 removed gives "In the model: 2 added, 1 removed."
		lines.Add(report.Added + report.Modified + report.Removed == 0
			? "Pressed " + report.ToolName + "'s button, but the model didn't change."
			: "Pressed " + report.ToolName + "'s button. In the model: " + Counts(report) + ".");

		if (report.Created.Count > 0)
			lines.Add("Created: " + string.Join(", ", report.Created.Take(6)) + ".");

		if (!string.IsNullOrEmpty(report.Outcome))
			lines.Add("The tool says: " + report.Outcome);

		// Without confirmed generation the problems explain why; with it, problems are only added
		// below when Verified is set.
		lines.Add(report.ConfirmedGeneration
			? "Checked: every new element exists and has geometry."
			: "Check: " + string.Join(" ", report.Problems));

		if (report.Verified && report.Problems.Count > 0)
			lines.Add(string.Join(" ", report.Problems));

		// Undo is offered only when the report can revert and the resolved action is offerable;
		// the explanatory line appears only alongside the button.
		CompanionAction undo = report.CanRevert ? CompanionActions.Resolve("undo-run", report.RunId, Reference) : null;
		CompanionAction[] buttons = undo != null && Offerable(undo) ? new[] { undo } : Array.Empty<CompanionAction>();
		if (buttons.Length != 0)
			lines.Add("Undo This Run deletes what this run added. Revit's own Undo (Ctrl+Z) restores anything it replaced.");

		// OperationFailed follows ConfirmedGeneration, so a run that changed the model without
		// confirmed geometry still reports failure.
		return new ChatReply
		{
			Text = string.Join("\n\n", lines),
			OperationFailed = !report.ConfirmedGeneration,
			ActionVerified = report.ConfirmedGeneration,
			ActionStatus = report.GenerationStatus,
		}.WithButtons(buttons);
	}

	/// <summary>
	/// Zero counts are omitted, so a report with all three at zero yields an empty string.
	/// </summary>
	private static string Counts(ExecutionReport r)
	{
		var parts = new List<string>();
		if (r.Added > 0)
			parts.Add(r.Added + " added");
		if (r.Modified > 0)
			parts.Add(r.Modified + " modified");
		if (r.Removed > 0)
			parts.Add(r.Removed + " removed");
		return string.Join(", ", parts);
	}

	public async Task<ChatReply> RevertRunAsync(string runId, CancellationToken cancel)
	{
		// Same guard as RunPlanAsync, but checks the run id shape; the report's message becomes
		// the reply text unchanged.
		if (HostInspection is not ICompanionExecution execution || !ExecutionIds.IsRunId(runId))
			return new ChatReply { Text = "I can't undo runs here.", OperationFailed = true };

		RevertReport report = await execution.RevertAsync(runId, cancel);
		return new ChatReply
		{
			Text = report.Message,
			OperationFailed = !report.Reverted,
			ActionVerified = report.Reverted,
			ActionStatus = report.Reverted ? "completed" : "failed",
		};
	}

	public async Task<ChatReply> InspectSelectionAsync(bool parameters, CancellationToken cancel)
	{
		SelectionInspection selection = await ReadSelectionAsync(parameters, cancel);
		ChatReply composed = SelectionAnswers.Compose(selection, parameters, Offerable, Reference, parameters);
		// Failed when no selection was read or the inspection reports why it is unavailable; the
		// composed buttons are kept either way.
		bool failed = selection == null || selection.Unavailable != null;
		return CustomerReply.Sanitize(new ChatReply { Text = composed.Text, OperationFailed = failed }.WithButtons(composed.ActionButtons));
	}

	/// <summary>
	/// The public entry always answers the Inventory topic.
	/// </summary>
	public static ChatReply AccountReply(AccountContext context, DateTimeOffset now, bool arabic = false) =>
		AccountReply(context, now, arabic, Topic.Inventory);

	private static ChatReply AccountReply(AccountContext context, DateTimeOffset now, bool arabic, Topic topic)
	{
		// Stale or unknown lookups are refused before anything else, so old data is never listed;
		// the signed-out check comes after freshness.
		if (!context.IsFresh(now) || context.State == AccountLookupState.Unknown)
			return Answer(arabic
				? "لا أستطيع التحقق من قائمة تراخيصك الآن. تحقق من تسجيل الدخول والاتصال في User Account."
				: "I cannot verify your license listing right now. Check sign-in and connectivity in User Account.");

		if (context.State == AccountLookupState.SignedOut)
			return Answer(arabic
				? "سجل الدخول عبر User Account ثم اسأل مجدداً؛ لم أتحقق من حسابك على الخادم."
				: "Sign in through User Account, then ask again; I have not checked your account on the server.");

		// An empty listing is reported as inconclusive, not as having no plan.
		if (context.Licenses.Count == 0)
			return Answer(arabic
				? "لم تُرجع القائمة تراخيص ظاهرة؛ هذا لا ينفي وجود خطط أخرى. تحقق من User Account."
				: "The listing returned no visible licenses; this doesn't rule out other plans. Check User Account.");

		// The plan topic lists distinct suite names only, with no per-licence detail.
		if (topic == Topic.Plan)
			return Answer((arabic ? "المنتجات المسجلة: " : "Recorded products: ")
				+ string.Join(", ", context.Licenses.Select(l => SuiteName(l.Suite)).Distinct())
				+ (arabic ? ". هذا لا يتحقق من اشتراكك الحالي." : ". This doesn't verify your current subscription."));

		string listing = string.Join("\n", context.Licenses.Select(l =>
		{
			string detail;
			switch (topic)
			{
				case Topic.Expiry:
					// Expiry is printed in UTC as yyyy-MM-dd HH:mm; a missing expiry is shown as
					// unverified.
					detail = l.ExpiresAt is DateTimeOffset expires
						? $"{(arabic ? "الانتهاء المسجل" : "listed expiry")}: {expires.UtcDateTime:yyyy-MM-dd HH:mm} UTC"
						: arabic ? "الانتهاء غير متحقق" : "expiry unverified";
					break;
				case Topic.Activation:
					detail = arabic
						? "مفعل على هذا الجهاز: " + (l.ActiveOnThisDevice ? "نعم" : "لا")
						: "listed active on this device: " + (l.ActiveOnThisDevice ? "yes" : "no");
					break;
				case Topic.Devices:
					// Both counts go through Count, so null or implausible values read as
					// unverified.
					detail = $"{(arabic ? "الحد المسجل" : "listed device limit")}: {Count(l.DeviceLimit)}; {(arabic ? "المستخدم" : "listed active devices")}: {Count(l.ActiveDevices)}";
					break;
				default:
					detail = $"{l.Term}, {l.Status}";
					break;
			}
			return "• " + SuiteName(l.Suite) + " — " + detail;
		}));

		// The footer is added only for the inventory topic.
		string footer = topic == Topic.Inventory
			? arabic ? "\nهذه سجلات وليست تأكيداً لصلاحية الأدوات الحالية." : "\nThese are records, not confirmation of current tool access."
			: "";

		return Answer((arabic ? "من قائمة التراخيص التي جلبتها:\n" : "From the license listing I retrieved:\n") + listing + footer);
	}

	/// <summary>
	/// Accepts 0 to 100000 inclusive, so 3 gives "3" while null, -1 or 200000 give "unverified".
	/// </summary>
	private static string Count(int? n) =>
		n is int value && value >= 0 && value <= 100000 ? value.ToString() : "unverified";

	/// <summary>
	/// Any suite not listed, Unknown included, is named "Unverified product".
	/// </summary>
	public static string SuiteName(LicenseSuite suite) => suite switch
	{
		LicenseSuite.Ultimate => "Tortabex Ultimate Suite",
		LicenseSuite.Generate => "Generate Bundle",
		LicenseSuite.Modify => "Modify Bundle",
		LicenseSuite.Pattern => "Pattern Generator",
		LicenseSuite.Theme => "Theme Generator",
		LicenseSuite.Image => "Image to Blocks",
		LicenseSuite.SpaceFrame => "Space Frame Generator",
		LicenseSuite.Fin => "Fin Generator",
		LicenseSuite.Kinetic => "Kinetic Generator",
		LicenseSuite.Floor => "Floor Tools",
		_ => "Unverified product",
	};

	/// <summary>
	/// Delegates straight to the host capability refresh.
	/// </summary>
	public Task RefreshCapabilitiesAsync(CancellationToken cancel) => RefreshHostCapabilitiesAsync(cancel);
}
