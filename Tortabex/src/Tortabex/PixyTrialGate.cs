using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PetCompanion.Core.Chat;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Tortabex;

/// <summary>The pricing model's hard gates for trial and licence access.</summary>
internal static class PixyTrialGate
{
    internal const string PetEditsNeedAccess = "Making changes to the model from the chat needs an active Pixy licence or trial. I can still answer questions, find things in the model and guide you through the tools. Activate in User Account (Pixy › Manage).";
    internal const string BimNeedsAccess = "The BIM tools need an active Pixy licence or trial.\n\nActivate in User Account (Pixy › Manage).";

    /// <summary>The pet's message at a premium tool once the trial runs are
    /// used up.</summary>
    internal static string RunsUsedUpForPet(string toolName)
        => $"\u25b8 TRIAL OVER \u00b7 {PixyTrialUiState.TokensTotal} runs used\nThat was the last {toolName} run. Store in User Account (Manage) to keep going.";

    /// <summary>
    /// Several tool ids map to the same display name, so the closed-window list is de-duplicated
    /// after mapping.
    /// </summary>
    private static readonly Dictionary<string, string> ToolNames = new(StringComparer.OrdinalIgnoreCase)
    {
        [Tortabex.ToolNames.AskAi] = "'Ask Advisor'",
        [PetCompanion.Core.Chat.ToolAccessSemantics.AiModeler] = "'AI Modeler'",
        [Tortabex.ToolNames.AiDxf] = "'AI Drawings'",
        [PetCompanion.Core.Chat.ToolAccessSemantics.AiMaterial] = "'AI Material'",
        [Tortabex.ToolNames.AiMat] = "'AI Material'",
        [PetCompanion.Core.Chat.ToolAccessSemantics.AiExplorer] = "'AI Explorer'",
        [Tortabex.ToolNames.AiElevation] = "'AI Explorer'",
    };

    /// <summary>True once the trial's run pool is spent: no premium tool runs on the trial.</summary>
    internal static bool IsOver(string? toolId) => PixyTrialUiState.IsPremiumTrialTokenPoolExhausted;

    // ---- when the trial runs dry, premium windows close ---------------------
    //
    // Once the trial run pool is exhausted, a guarded two-second sweep closes
    // every Premium-gated tool window, waiting while a modal frame is on the
    // stack. The sweep stops when the pool is no longer exhausted, after it has
    // closed the windows, or after 1800 ticks.

    private static System.Windows.Threading.Dispatcher? _ui;
    private static System.Windows.Threading.DispatcherTimer? _closeTimer;
    private static bool _installed;

    /// <summary>Hooks the pool's <see cref="PixyTrialUiState.TrialTokensChanged"/>
    /// notification and caches the host's Dispatcher. Idempotent.</summary>
    internal static void Install()
    {
        // A plain flag, not thread-safe; Install is expected on the UI thread, whose dispatcher is
        // captured next.
        if (_installed) return;
        _installed = true;
        // The dispatcher of the calling thread is cached; token changes raised elsewhere are
        // marshalled back onto it.
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        PixyTrialUiState.TrialTokensChanged += OnTokensChanged;
    }

    private static void OnTokensChanged()
    {
        // May run off the UI thread; the close loop is marshalled onto the
        // cached UI dispatcher.
        RibbonLicenseState.RequestRefresh();

        if (!PixyTrialUiState.IsPremiumTrialTokenPoolExhausted || _ui is null) return;
        try
        {
            // Background priority lets pending UI work finish before the sweep is armed.
            _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(ArmClose));
        }
        catch { /* dispatcher gone mid-shutdown */ }
    }

    /// <summary>Starts the guarded 2 s sweep that closes Premium-gated tool
    /// windows once no modal frame is active.</summary>
    private static void ArmClose()
    {
        // Only one sweep at a time; repeated change notifications while armed are ignored.
        if (_closeTimer is not null) return;
        int ticks = 0;
        _closeTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, _ui!)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _closeTimer.Tick += (_, __) =>
        {
            ticks++;
            // 30 * 60 ticks at 2 s is an hour; after that the sweep gives up. It also stops if the
            // pool is refilled.
            if (!PixyTrialUiState.IsPremiumTrialTokenPoolExhausted || ticks > (30 * 60))
            {
                StopTimer();
                return;
            }
            // Never close from inside a modal pump; look again on the next tick.
            if (FrameWorkerGate.IsInsideModalPump() || ComponentDispatcher.IsThreadModal) return;
            // The timer stops before closing so a slow close cannot overlap another tick.
            StopTimer();
            CloseLockedPremiumWindows();
        };
        _closeTimer.Start();
    }

    private static void StopTimer()
    {
        try { _closeTimer?.Stop(); } catch { }
        // Clearing the field lets a later exhaustion arm a fresh sweep.
        _closeTimer = null;
    }

    /// <summary>Closes every Premium-gated tool window and tells the user which
    /// ones were closed.</summary>
    internal static void CloseLockedPremiumWindows()
    {
        List<string> closed;
        try
        {
            // Any failure enumerating or closing windows ends silently with no message.
            closed = ModelessToolHost.CloseToolWindows(static id =>
                PixyEntitlement.IsToolPremiumOwned(id)
                || DalvaLia.Core.AiSuiteRibbonState.GetGateForTool(id) == PetCompanion.Core.Chat.AppliedGate.Premium);
        }
        catch (Exception)
        {
            return;
        }
        if (closed.Count == 0) return;

        string names = string.Join(" & ", closed
            .Select(id => ToolNames.TryGetValue(id ?? PetCompanion.Core.Chat.ToolAccessSemantics.Pet, out string? pretty) ? pretty : id)
            .Distinct());
        try
        {
            // Wording switches between singular and plural on the count of closed windows, before
            // names are de-duplicated.
            ModernMessageBox.Show(
                $"You used up your {PixyTrialUiState.TokensTotal} trial runs.\n\nClosed: {names}." +
                (closed.Count == 1 ? "\nThat window would have run out while you were working in it.\n\n" : "\nThose windows would have run out while you were working in them.\n\n") +
                "Keep all of this working with a Store account \u2014 15 USD.",
                "Pixy trial",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                null,
                null);
        }
        catch { /* no UI, nothing to tell */ }
    }

    /// <summary>True when the signed-in account currently holds an authenticated
    /// grant — a trial session, or at least one tool the ribbon currently allows.
    ///
    /// <paramref name="lookUp"/> <c>false</c> = ribbon's already-computed answer
    /// only. <c>true</c> additionally checks the per-tool grants of the
    /// registered tools when the ribbon has no answer yet.</summary>
    internal static bool HasActiveAccess(bool lookUp)
    {
        // Any fault reads as "no access": nothing here may throw into a calling
        // command or an event handler. A blocked device never reads as active.
        try
        {
        // Blocked is checked first so a blocked device is never reported as active, even during a
        // trial.
        if (PixyEntitlement.IsBlocked) return false;
        if (PixyTrialUiState.IsTrialActive) return true;

        bool? licensed = RibbonLicenseState.AnyToolAllowed;
        // A ribbon answer of false still falls through to the applied-state check below.
        if (licensed == true) return true;

        // Applied-state backup for the ordinary Premium tools before the ribbon
        // has finished refreshing its grant map. This is not a fresh server
        // decision; it remembers the last decision that Pixy itself applied.
        try
        {
            if (DalvaLia.Core.AiSuiteRibbonState.InspectAppliedState().Any(t => t.Gate == AppliedGate.Premium))
                return true;
        }
        catch { }

        // A known ribbon answer, true or false, is final here; only an unknown answer with lookUp
        // set goes on to the per-tool grants.
        if (licensed.HasValue || !lookUp) return false;
        return RibbonLicenseState.RegisteredToolNames.Any(PixyEntitlement.HasGrant);
        }
        catch { return false; }
    }
}
