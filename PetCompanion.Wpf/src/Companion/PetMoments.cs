/*
 * Every three seconds, on the window's dispatcher, this gathers the preferences, the busy and help
 * state, whether this process is in the foreground, the time since the last input and the save
 * status into one MomentInputs, and asks Brain for a moment. Nothing happens when Brain returns
 * null. Each moment is shown through the view model's gestures and faces, the shared audio, the
 * engine's literal speech or the offer callback. Naps and wake-ups go through PetLife so its
 * resting flag stays right. Ticks after Dispose or while the window is hidden do nothing.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Help;
using PetCompanion.Core.Life;
using PetCompanion.Core.Motion;
using PetCompanion.Wpf.Audio;
using NativeApi = PetCompanion.Wpf.NativeMethods;
using PetCompanion.Core.Config;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// Drives the pet's own life: decides when a moment is due and shows it, using the same voice,
/// bubble and sound channels everything else uses.
/// </summary>
public sealed class PetMoments : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    /// <summary>Starts checking for moments on the window's dispatcher.</summary>
    public PetMoments(PetCompanionWindow window, PetSession session, PetLife life,
        Func<bool> busy, Action<HelpPrompt> offer)
    {
        _window = window;
        _session = session;
        _life = life;
        _busy = busy;
        _offer = offer;
        Brain = new Moments();
        _timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = Interval };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>Choice id for taking the offered break.</summary>
    public const string BreakPlay = "break:play";

    /// <summary>Choice id for putting the break off.</summary>
    public const string BreakLater = "break:later";

    public Moments Brain { get; }

    private readonly PetCompanionWindow _window;
    private readonly PetSession _session;
    private readonly PetLife _life;
    private readonly Func<bool> _busy;
    private readonly Action<HelpPrompt> _offer;
    private readonly DispatcherTimer _timer;
    private bool _disposed;

    private void OnTick(object? sender, EventArgs e)
    {
        try { Tick(); }
        catch (Exception ex) { _session.Log.Error("Pet moments tick", ex); }
    }

    private void Tick()
    {
        if (_disposed || !_window.IsVisible) return;
        var prefs = _session.Preferences;
        var vm = _window.ViewModel;
        // Quiet when do-not-disturb is on, when snoozed, when speech is limited to process
        // activity, when busy, when help is showing, or when another process has the foreground.
        // The flag goes to Brain, which still ticks either way.
        var available = !prefs.DoNotDisturb && !prefs.IsSnoozed && prefs.Speech != SpeechMode.ProcessActivityOnly
            && !_busy() && vm.Help == null && NativeApi.IsOwnProcessForeground();

        SaveStatus? save = null;
        // If reading the save status throws, save stays null and the moment check still runs.
        try { save = _session.SaveStatus.Invoke(); } catch { }

        var moment = Brain.Tick(new MomentInputs(
            DateTimeOffset.Now, NativeApi.SinceLastInput(), save, available,
            prefs.Personality, prefs.BreakReminders, prefs.SaveReminders));
        if (moment == null) return;

        _session.Log.Info("Pet moment: " + moment.Kind);
        switch (moment.Kind)
        {
            case MomentKind.Yawn:
                // Quiet time only — never while it is busy or showing help.
                if (vm.Engine.Machine.Current == PetState.Idle && vm.Help == null)
                {
                    vm.PlayGesture(Gestures.Yawn);
                    _session.Audio.Play(SoundCue.Sleepy);
                }
                break;
            case MomentKind.NapTime:
                // FallAsleep decides whether it can curl up; the line is said either way.
                _life.FallAsleep();
                Say(moment.Text);
                break;
            case MomentKind.GoodMorning:
                // Speaks only while the pet is napping, and does not wake it; waking happens
                // through NoteActivity elsewhere.
                if (_life.IsResting)
                {
                    Say(moment.Text);
                }
                break;
            case MomentKind.Lonely:
                // Wakes a napping pet and restarts the idle wait before the line is said.
                _life.NoteActivity();
                Say(moment.Text);
                break;
            case MomentKind.BreakOffer:
                // A face for the offer, then its own bubble with its own buttons.
                vm.ShowFace("curious", TimeSpan.FromSeconds(2));
                // Falls back to a default question when the moment has no text. The public
                // BreakPlay and BreakLater ids let whoever receives the chosen option tell the two
                // buttons apart.
                _offer(new HelpPrompt(moment.Text ?? "Time for a break?",
                    new[]
                    {
                        new HelpChoice(BreakPlay, "Take a break"),
                        new HelpChoice(BreakLater, "Later")
                    }));
                break;
            case MomentKind.SaveHigh:
                vm.ShowFace("worried", TimeSpan.FromSeconds(3));
                Say(moment.Text);
                break;
            case MomentKind.Milestone:
                vm.PlayGesture(Gestures.Dance);
                _session.Audio.Play(SoundCue.Happy);
                Say(moment.Text);
                break;
        }
    }

    private void Say(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // The key is "moment:" plus the text's hash code, so equal texts give equal keys, and two
        // texts whose hashes collide would share one.
        _window.ViewModel.Engine.SayLiteral("moment:" + text.GetHashCode(), text, RequestSource.Life);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; unhooking Tick drops the timer's hold on this object.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
