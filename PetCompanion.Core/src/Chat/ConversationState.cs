using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

/// <summary>
/// Session control state. It records facts the deterministic application learns
/// from its own URLs/callbacks. User claims about account state remain evidence
/// to report, not authority to close or repeat the account check.
/// </summary>
public sealed class ConversationState
{
    public CompanionTopic Topic { get; private set; }
    public CompanionGoal Goal { get; private set; } = CompanionGoal.Learn;
    public CompanionRoute Route { get; private set; } = CompanionRoute.Unknown;
    public bool AccountCheckAttempted { get; private set; }
    public bool UserReportedMissingPixels { get; private set; }
    public bool UserReportedPayment { get; private set; }
    public bool UserReportedResolved { get; private set; }
    public int DissatisfactionCount { get; private set; }
    public int LookupFailures { get; private set; }
    public AccountFailure LastFailure { get; private set; } = AccountFailure.None;
    public string? LastArticle { get; private set; }
    public string? LastActionId { get; private set; }
    public CompanionActionOutcome? LastActionOutcome { get; private set; }
    public bool CheckoutBlocked { get; private set; }

    // Panel the conversation is currently about, so "it/them" and a bare
    // "activate it" keep one referent across turns.
    public string? ActivePanel { get; private set; }

    // Why licensing help was needed; "licenses" alone does not say whether the
    // user wants to renew, upgrade, restore or activate.
    public string? LicenseGoal { get; private set; }

    public void RememberToolPanel(string panel)
    {
        // Only the three known panel names are kept. Any other value clears the referent rather
        // than storing unknown text.
        ActivePanel = panel == "Modify" || panel == "Generate" || panel == "AI Suite" ? panel : null;
    }

    public void RecordAction(CompanionAction action, CompanionActionOutcome outcome)
    {
        LastActionId = action.Id;
        LastActionOutcome = outcome;
        // Only a failed purchase-page action blocks checkout. Once set, it stays blocked until
        // Reset.
        if (action.Kind == CompanionActionKind.PurchasePage && outcome == CompanionActionOutcome.Failed)
            CheckoutBlocked = true;
    }
    private readonly HashSet<CompanionRoute> _answered = new();

    public void RecordAnswer(CompanionTurn turn)
    {
        _answered.Add(turn.Route);
        LastArticle = turn.ArticleId;
    }

    public void RecordLookup(AccountContext result)
    {
        LastFailure = result.Failure;
        if (result.State == AccountLookupState.VerifiedInventory)
        {
            LookupFailures = 0;
            return;
        }
        // The failure count is capped at 10 and reset by any verified lookup. It measures
        // consecutive failures since the last success.
        LookupFailures = Math.Min(10, LookupFailures + 1);
    }

    public void Reset()
    {
        // This clears every session fact, including the pending product question, so the next
        // Begin starts as a fresh conversation.
        Topic = CompanionTopic.None; Goal = CompanionGoal.Learn; Route = CompanionRoute.Unknown;
        AccountCheckAttempted = UserReportedMissingPixels = UserReportedPayment =
            UserReportedResolved = false;
        DissatisfactionCount = LookupFailures = 0; LastFailure = AccountFailure.None;
        LastArticle = LastActionId = ActivePanel = LicenseGoal = null; LastActionOutcome = null; CheckoutBlocked = false;
        _answered.Clear(); _awaitingProduct = false;
    }

    internal static bool Has(string q, string pattern)
        => Regex.IsMatch(q, pattern, RegexOptions.IgnoreCase);

    public static string Normalize(string q)
    {
        // Curly apostrophes become straight ones so patterns like "don't" match either form.
        q = q.ToLowerInvariant().Trim().Replace('’', '\'');
        // Anchor inside a word ("co[nfirmation", "Inno[vations", "mem[ory") to
        // its repair spelling so it reads as that word. Square brackets do not
        // appear in any legitimate or shortcut query otherwise.
        q = Regex.Replace(q, @"(?<=\p{L})[\[\]{}](?=\p{L})", "");
        // Typo normalization must precede terms such as AI families: "AI Fam[ilies)"
        // is explicitly a typo for families, not a product distinct from it.
        q = Regex.Replace(q, @"\b(pixles|pixells|credtis|subscribtion)\b",
            m => m.Value switch { "credtis" => "credits", "subscribtion" => "subscription", _ => "pixels" });
        // The prefix checks depend on the alternation. "ap" and "param" give parameters, "fam"
        // gives families, "el" gives elements, and the remaining misspellings give selected.
        return Regex.Replace(q, @"\b(aprameters?|paramters?|parametres?|parameteres|famileis|familes|famlies|elemments?|elemnts?|elments?|selcted|slected|seleced)\b",
            m =>
            {
                string word = m.Value;
                return word.StartsWith("ap") || word.StartsWith("param") ? "parameters"
                    : word.StartsWith("fam") ? "families"
                    : word.StartsWith("el") ? "elements" : "selected";
            });
    }

    private bool _awaitingProduct;

    public CompanionTurn Begin(string question)
    {
        // A pending product question applies to one reply only and is cleared first. A reply that
        // already starts like its own question ("how", "what", "my", …) is left alone, and
        // anything else is read as the product name.
        if (_awaitingProduct)
        {
            _awaitingProduct = false;
            if (!Has(question, @"^(how|what|why|where|my|show|can|do)\b"))
                question = "Which tools are included in " + question;
        }
        // Normalization runs after the product-clarification rewrite, so the prefixed "Which tools
        // are included in" text is lowercased and typo-fixed together with the user's reply.
        string q = Normalize(question);
            // A bare panel name switches WHICH panel the conversation is about,
            // so "what about Generate" cannot be answered about the previous one.
            if (Has(q, @"\bmodify\b")) ActivePanel = "Modify";
            else if (Has(q, @"\bai suite\b|\bai tools\b")) ActivePanel = "AI Suite";
            else if (Has(q, @"\bgenerate (panel|bundle|tools)\b")) ActivePanel = "Generate";
            else if (Has(q, @"\b(all|every) (the )?(tools|panels)\b")) ActivePanel = null;
            // The hostility terms include every correction phrase plus insults and "irrelevant",
            // so a correction implies hostility but not the reverse. Only corrections raise the
            // dissatisfaction count, capped at 10.
            bool correction = ResponseStyle.IsCorrection(q) || Has(q, "repeat|unhelpful|not helping|doesn't help|already told|تكرر|مش مفيد"); bool hostility = Has(q, "repeat|unhelpful|not helping|doesn't help|already told|irrelevant|not what i asked|contradictory|nonsense|bullshit|\\bshit\\b|تكرر|مش مفيد");
            if (correction) DissatisfactionCount = Math.Min(10, DissatisfactionCount + 1);
        // A bare "what tools are included" under a Pixels, Subscription or AI topic does not name
        // a product, so it asks which one. The next call to Begin then treats the reply as that
        // product.
        if ((Topic is CompanionTopic.Pixels or CompanionTopic.Subscription or CompanionTopic.AIFeatures) &&
            Has(q, @"^(what|which) tools (are )?included[?.! ]*$"))
        {
            _awaitingProduct = true;
            return new CompanionTurn(CompanionRoute.ToolDiscovery, question, null, "", false, ClarifyProduct: true);
        }

        bool social = Has(q, @"^(hi|hello|hey|thanks|thank you|how are you|good (morning|evening)|مرحبا|أهلا|كيف حالك)[!?. ]*$");
        // A bare licence question is personal only with wording such as "current", "active" or
        // "this computer". "Which licenses exist" without it stays a product question.
        bool personal = Has(q, @"\b(my|mine|i|me|account|balance|remaining)\b|حسابي|رصيدي|اشتراكي|خطتي|ترخيصي")
            || (Has(q, @"\blicen[cs]es?\b") && Has(q, @"\b(current|currently|activated|active|this computer)\b"));
        bool pixels = Has(q, @"\b(pixels?|credits?|top.?up|allowance|balance)\b|بكسل|رصيد");
        bool ai = Has(q, @"\bai\b|artificial intelligence|ذكاء اصطناعي");
        bool purchase = Has(q, @"\b(buy|purchase|subscribe|subscription options|top.?up|add|refill|recharge|fill|get more)\b|شراء|اشترك|شحن|أضيف");
        bool checked_ = Has(q, @"\b(checked|looked|tried|already|opened)\b|تحققت|جربت|فتحت");
        // This matches phrases like "no pixels", "out of credits" or "0 ai credits". It is
        // recorded as a missing-pixels report only when personal or after a claimed check.
        bool missing = Has(q, @"\b(no|don't have|do not have|out of|zero|0)\s+(any\s+)?(ai\s+)?(pixels|credits)|ما عندي.*رصيد");
        bool paid = Has(q, @"\b(i paid|i bought|i purchased|already paid|payment succeeded|charged me)\b|دفعت|اشتريت");
        // A feature word such as "walls" or "elements" must not be read as a
        // follow-up on a Pixels or Subscription topic.
        bool featureReference = !pixels && Has(q, @"\b(floors?|walls?|elements?|faces?|geometry|modeler|render|pattern|bim)\b");
        // A follow-up keeps the Pixels or Subscription topic only when it names no feature word.
        // "What about walls" after a balance question is therefore not a balance follow-up.
        bool balanceFollowup = (Topic is CompanionTopic.Pixels or CompanionTopic.Subscription) && !featureReference;
        bool checkout = Has(q, @"\b(checkout|purchase page|payment page)\b");
        if (checkout && Has(q, @"won't|will not|cannot|can't|not open|failed|error|broken")) CheckoutBlocked = true;
        // A user claim about a greyed-out/disabled panel originates in the
        // ENTITLEMENT domain (eligibility, AI Pixels, licences, renewal, access,
        // upgrade), not in the prior topic.
        bool entitlementClaim = Has(q, @"\b(grey|gray|greyed|grayed|disabled)\b.*\b(tool|tools|out|panel)\b|\b(tools|panel)\b.*\b(grey|gray|greyed|grayed|disabled|not activated|not active)\b|\b(don't|do not|cannot|can't)\b.*\baccess\b|\bno access\b");

        // A verb that can only mean "repair that account state" — not buying, not
        // considering acquisition, not an unrelated noun (installation "repair").
        // Recorded only under an active licensing topic or account context; a
        // plain follow-up ("activate it") keeps the conversation's referent.
        bool licenseRepair = Has(q, @"\b(activate|reactivate|restore|upgrade|renew)\b") && (
            Has(q, @"\b(license|licence|panel|plan|access|modify|ai suite)\b")
            || Topic == CompanionTopic.Licensing
            || (ActivePanel != null && Has(q, @"\b(it|its|them)\b")));
        // The LicenseGoal precedence is upgrade, then renew, then restore, then activate. "Upgrade
        // and activate" records "upgrade", and "reactivate" falls through to "activate".
        if (licenseRepair)
            LicenseGoal = Has(q, @"\bupgrade\b") ? "upgrade" : Has(q, @"\brenew\b") ? "renew"
                : Has(q, @"\brestore\b") ? "restore" : "activate";

        // Data inside the CURRENT Revit selection — not the chat selection scope
        // — is owned by the context-bound route in every language and shape.
        bool selectionData = Has(q, @"\b(selected|selection|selecting)\b")
            && Has(q, @"\b(parameters?|properties|data|furniture|element|elements|item|items|inspect|tell|what|details|read|identify|show|is it)\b")
            && !Has(q, @"\b(how (do|can|to)|which tool|selection filter)\b");

        // User reports are recorded as evidence, never as verified account facts.
        if (balanceFollowup && Has(q, @"\b(now works|working now|pixels arrived|credits arrived|resolved|fixed now)\b"))
        {
            UserReportedResolved = true;
            UserReportedMissingPixels = UserReportedPayment = false;
        }
        if (checked_ && (balanceFollowup || pixels)) AccountCheckAttempted = true;
        if (missing && (personal || checked_)) UserReportedMissingPixels = true;
        if (paid) UserReportedPayment = true;

        CompanionRoute r;
        // Branch order is the priority. Selection and licence repair come before any Pixels or
        // purchase keyword, and a reported payment beats a new purchase, so moving a branch
        // changes which route wins for mixed wording.
        if (social) r = CompanionRoute.Social;
        else if (selectionData || (Route == CompanionRoute.Selection && Has(q,
                @"\b(parameters?|properties|type|instance|its|this|these|those|them|details|families|family|values|why)\b")))
            r = CompanionRoute.Selection;
        else if (licenseRepair) r = CompanionRoute.LicenseHelp;
        else if (entitlementClaim) r = CompanionRoute.Entitlement;
        else if (Has(q, @"\b(documentation|source file|source location|loaded sources|knowledge sources|functions|trained|json)\b|pet-assets"))
            r = CompanionRoute.Documentation;
        else if (Has(q, @"\b(chat history|saved chats|saved messages|my messages|chat messages)\b"))
            r = CompanionRoute.History;
        else if (Has(q, @"\b(trial|try before|free.use|try for free)\b"))
            r = CompanionRoute.Trial;
        // A short elaboration request ("tell me here", "answer me here") after a
        // refusal continues the SAME subject — it must not re-enter the route by
        // topic keyword, change goal, or erase whether an account check happened.
        else if (Has(q, @"^(tell me here|answer here|here please)[?.! ]*$") && Route != CompanionRoute.Unknown)
            r = Route;
        else if (Has(q, @"\b(contact|reach|talk to)\b.*\bsupport\b|^support[?.! ]*$|تواصل.*دعم"))
            r = CompanionRoute.Support;
        else if (paid && (pixels || balanceFollowup)) r = CompanionRoute.Payment;
        else if (Has(q, @"\bsubscribe\b|اشتراك|اشترك") && (ai || pixels || balanceFollowup) &&
            purchase) r = CompanionRoute.SubscriptionPurchase;
        else if ((pixels || balanceFollowup) && (purchase || missing || (hostility && Route == CompanionRoute.Balance)))
            r = UserReportedPayment ? CompanionRoute.Payment : CompanionRoute.PixelPurchase;
        else if (checkout) r = Route == CompanionRoute.SubscriptionPurchase ? CompanionRoute.SubscriptionPurchase : CompanionRoute.PixelPurchase;
        else if (correction) r = Route == CompanionRoute.Unknown ? CompanionRoute.Unknown : Route;
        else if (personal && Has(q, @"\b(plan|subscription)\b|خطتي|اشتراكي") && !pixels) r = CompanionRoute.Plan;
        else if (pixels && (personal || ((Topic is CompanionTopic.Pixels or CompanionTopic.Subscription or CompanionTopic.AIFeatures)
            && Has(q, @"^(and |what about |how about |وماذا)")))) r = CompanionRoute.Balance;
        else if (personal && Has(q, @"\b(payment|renewal|refund|billing|charged)\b|دفعي|تجديد")) r = CompanionRoute.Payment;
        else if (personal && Has(q, @"\b(disabled|greyed|grayed|access|eligible|entitled|permissions)\b|معطل|صلاحي")) r = CompanionRoute.Entitlement;
        else if (personal && Has(q, @"\b(license|licenses|licence|licences|activation|devices|seats)\b|ترخيص|رخص"))
            r = Has(q,@"expir|تنتهي") ? CompanionRoute.LicenseExpiry : Has(q,@"activat|مفعل") ? CompanionRoute.LicenseActivation : Has(q,@"device|seat|جهاز") ? CompanionRoute.LicenseDevices : CompanionRoute.LicenseInventory;
        else if (personal && Has(q, @"\baccount\b|حسابي")) r = CompanionRoute.AccountHelp;
        // Context continuation keeps the route, not unrelated keyword meaning.
        else if (Topic == CompanionTopic.Licensing && Has(q, @"^(and )?why[?.! ]*$|why can't you tell me here")) r = Route;
        else if (balanceFollowup && Has(q, @"^(and |what about |why|how about |does it |وماذا|لماذا)")) r = Route;
        else if (pixels || Has(q, @"\b(plan|subscription|price|pricing|billing|trial)\b")) r = CompanionRoute.Product;
        else if (Has(q, @"\b(error|broken|failed|doesn't work|not working|greyed|disabled)\b|خطأ|لا يعمل")) r = CompanionRoute.Troubleshoot;
        else if (Has(q, @"\b(how|steps|use|guide)\b|كيف|خطوات")) r = CompanionRoute.ToolUsage;
        else if (Has(q, @"\b(tools?|features|included)\b|أدوات")) r = CompanionRoute.ToolDiscovery;
        else if (Has(q, @"\b(revit|bim)\b|ريفيت")) r = CompanionRoute.Revit;
        else r = CompanionRoute.Unknown;

        // Social is a conversation-control move. It must not change subject,
        // goal, evidence, or prior account-check status.
        if (r != CompanionRoute.Social)
        {
            Route = r;
            Topic = r switch
            {
                CompanionRoute.Balance or CompanionRoute.PixelPurchase => CompanionTopic.Pixels,
                CompanionRoute.SubscriptionPurchase or CompanionRoute.Plan or CompanionRoute.Payment => CompanionTopic.Subscription,
                CompanionRoute.Entitlement or CompanionRoute.LicenseInventory or CompanionRoute.LicenseExpiry or CompanionRoute.LicenseActivation or CompanionRoute.LicenseDevices or CompanionRoute.AccountHelp or CompanionRoute.LicenseHelp => CompanionTopic.Licensing,
                CompanionRoute.ToolDiscovery or CompanionRoute.ToolUsage or CompanionRoute.Troubleshoot => CompanionTopic.Tools,
                CompanionRoute.Revit or CompanionRoute.Selection => CompanionTopic.Revit,
                CompanionRoute.Support => CompanionTopic.Support,
                CompanionRoute.Trial => balanceFollowup || ai || pixels ? CompanionTopic.Pixels : CompanionTopic.AIFeatures,
                _ => pixels ? CompanionTopic.Pixels : CompanionTopic.None
            };
            Goal = r == CompanionRoute.PixelPurchase || r == CompanionRoute.SubscriptionPurchase ? CompanionGoal.Acquire
                : r is CompanionRoute.Balance or CompanionRoute.Plan or CompanionRoute.LicenseInventory ? CompanionGoal.Check
                : r is CompanionRoute.Troubleshoot or CompanionRoute.Entitlement or CompanionRoute.Payment or CompanionRoute.AccountHelp or CompanionRoute.LicenseHelp ? CompanionGoal.Diagnose : CompanionGoal.Learn;
        }
        string? article = r switch
        {
            CompanionRoute.PixelPurchase => correction && LastArticle == "purchase-pixels" ? "purchase-help" : "purchase-pixels",
            CompanionRoute.SubscriptionPurchase => correction && LastArticle == "purchase-subscription" ? "purchase-help" : "purchase-subscription",
            CompanionRoute.Trial => Topic == CompanionTopic.Pixels ? "ai-trial" : "trial",
            CompanionRoute.History => "chat-history",
            CompanionRoute.Support => "support",
            _ => null
        };
        // Only a purchase blocker makes checkout guidance honest. Plain chatter
        // after an ordinary purchase answer must not steer toward paying again.
        if (CheckoutBlocked && r is CompanionRoute.PixelPurchase or CompanionRoute.SubscriptionPurchase)
            article = "checkout-help";
        // Send the model the conversation-control signals it needs — including
        // why a tool collection is being discussed — without overriding it.
        string context =
            $"Route={r}; topic={Topic}; goal={Goal}; user_reported_account_check={AccountCheckAttempted}; " +
            $"user_reported_missing_pixels={UserReportedMissingPixels}; user_reported_payment={UserReportedPayment}; " +
            $"user_reported_resolved={UserReportedResolved}; panel_under_discussion={ActivePanel}; " +
            $"checkout_blocked={CheckoutBlocked}; last_action={LastActionId}; action_result={LastActionOutcome}; dissatisfaction={correction}; " +
            $"answered_routes={string.Join(',', _answered)}. " +
            "User reports are NOT verified account facts. Do not repeat a check the user already tried. " +
            "Use the model to interpret the request in context; routing is a hint, never authorization.";
        // Purchase requests are restated as the verified workflow they ask about;
        // every other request keeps the user's own wording.
        string resolved = r switch
        {
            CompanionRoute.PixelPurchase => "Explain the verified AI Pixel purchase/top-up workflow.",
            CompanionRoute.SubscriptionPurchase => "Explain the verified AI subscription purchase workflow.",
            _ => question
        };
        return new CompanionTurn(r, resolved, article, context, hostility);
    }
}
