using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PetCompanion.Core;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Config;
using PetCompanion.Core.Help;
using PetCompanion.Core.Motion;
using PetCompanion.Core.Placement;
using PetCompanion.Wpf.Audio;
using PetCompanion.Wpf.Rendering;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// The companion's presentation state: the character's position within the stage, the speech
/// bubble, and the animation clock. It advances the core engine and raises property changes; it
/// holds no view and is driven by an injected <see cref="Dispatcher"/>.
/// </summary>
public sealed class CompanionViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// 33 ms gives roughly 30 ticks a second. A tick only fires while UpdateTicker finds something
    /// to animate.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(33);

    private readonly PetSession _session;
    private readonly PetCompanion.Wpf.Rendering.PetTicker _ticker;
    private Glide? _glide;
    private bool _disposed;
    private ImageSource? _poseImage;
    private string? _missingArtLabel;
    private string? _messageText;
    private double _idleOffset;
    private bool _bubbleOnLeft;
    private string? _resolvedPoseKey;
    private bool _poseIsFallback;
    private SlotRect _imageRect;
    private string? _animationLabel;
    private readonly PixelRect _poseFrame;
    private HelpPrompt? _help;
    private ImageSource? _effectImage;
    private TimeSpan _effectClock;
    private TimeSpan _effectUntil;
    private double _tilt;

    // How far below the stage top the character's head sits; the bubbles line up against it.
    private const double HeadAnchor = 34;

    public const double MaxTilt = 13;

    private RigImages? _rigImages;
    private RigView? _rig;
    private string? _heldFace;
    private string? _timedFace;
    private TimeSpan _timedFaceLeft;
    private string? _gaze;
    private double _breathClock;
    private double _bodyTilt;
    private double _bodyX;
    private double _bodyY;
    private TalkTrack? _talk;
    private TimeSpan _talkElapsed;
    private string? _announcedKey;
    private string? _announcedText;

    // The tape's width as a share of the pose image's width.
    private const double TapeShare = 0.25;
    private bool _tapeVisible;
    private SlotRect _tapeRect;
    private bool _muteIntroActive;

    public const double NoticeWidth = 166;
    public const double NoticeHeight = 26;

    private bool _hostActive = true;
    private bool _bubbleAbove = true;
    private readonly GesturePlayer _gesture = new();
    private readonly ActivityPlayer _activity = new();
    private double _bodyScaleX = 1, _bodyScaleY = 1;

    public CompanionViewModel(PetSession session, Dispatcher dispatcher)
    {
        _session = session;
        Engine = new PetEngine(
            session.Config,
            session.Messages,
            session.Greeting,
            session.Log,
            session.Animations,
            session.SpeechDuration)
        {
            AnimationEnabled = session.AnimationEnabled,
            IdleMotionEnabled = session.Preferences.IdleAnimation,
            GreetingAllowed = session.Preferences.AllowsGreeting,
        };

        CompanionSettings settings = session.Config.Companion;

        // Size the poses from the crop: the image width is
        // character height × PoseCrop.Width / PoseCrop.Height.
        CharacterHeight = session.CharacterHeight;
        // The pose width keeps the crop's aspect ratio. For example, a 200-high character with a
        // 600×900 crop gives Math.Round(200 × 600 / 900) = 133. Without a crop the character is
        // drawn square.
        CharacterWidth = session.Config.PoseCrop is { } posePart
            ? Math.Round(CharacterHeight * posePart.Width / posePart.Height)
            : CharacterHeight;
        BubbleWidth = settings.BubbleWidth;
        // Frame placement and rig layout measure against this pixel rectangle. It is the crop when
        // there is one, otherwise the fallback pose's whole canvas.
        _poseFrame = session.Config.PoseCrop ?? FullPoseCanvas(session.Config);

        // Until the first clip/frame is shown there is nothing to size against;
        // Refresh replaces this with the real slot and pose size.
        _imageRect = FramePlacement.ForPose(CharacterWidth, CharacterHeight);

        // A help option is identified by its id; the view relays the click here.
        ChooseCommand = new RelayCommand(parameter =>
        {
            // Blank or non-string parameters are ignored, so ChoiceChosen never sees an empty id.
            if (parameter is string id && !string.IsNullOrWhiteSpace(id))
            {
                // A throwing subscriber is logged instead of escaping into the command binding.
                Safe("Help choice", () => ChoiceChosen?.Invoke(id));
            }
        });

        _ticker = new PetCompanion.Wpf.Rendering.PetTicker(dispatcher, TickInterval);
        _ticker.Tick += OnTick;
        Engine.Changed += Refresh;

        Refresh();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised on every glide step with the window's new screen position.</summary>
    public event Action<ScreenPoint>? GlideMoved;

    /// <summary>Raised when a glide reaches its end.</summary>
    public event Action? GlideCompleted;

    public PetEngine Engine { get; }

    /// <summary>The displayed character's name: the active avatar's <c>CompanionName</c>.</summary>
    public string CharacterName => _session.CompanionName;

    /// <summary>Raise a property change for <see cref="CharacterName"/>, e.g. after an avatar switch.</summary>
    public void RefreshName()
    {
        OnPropertyChanged(nameof(CharacterName));
    }

    public double CharacterWidth { get; }

    public double CharacterHeight { get; }

    public double BubbleWidth { get; }

    /// <summary>The height of the whole character surface: the pose, a small margin and the head room
    /// the bubble may need.</summary>
    public double StageHeight => CharacterHeight + 4 + HeadRoom;

    public ImageSource? PoseImage
    {
        get => _poseImage;
        private set => Set(ref _poseImage, value);
    }

    /// <summary>
    /// Set when a pose is missing from the artwork; the view shows the label over the image.
    /// Null when the pose is real.
    /// </summary>
    public string? MissingArtLabel
    {
        get => _missingArtLabel;
        private set
        {
            if (Set(ref _missingArtLabel, value))
            {
                OnPropertyChanged(nameof(IsPlaceholderVisible));
            }
        }
    }

    public bool IsPlaceholderVisible => MissingArtLabel is not null;

    public string? MessageText
    {
        get => _messageText;
        private set
        {
            if (!Set(ref _messageText, value))
            {
                return;
            }

            // Which bubble shows the text is derived from it, so keep them in step.
            OnPropertyChanged(nameof(BubbleText));
            RaiseBubbleVisibility();
        }
    }

    /// <summary>True when a bubble is open, on whichever side it points.</summary>
    public bool IsMessageVisible => BubbleText is not null;

    /// <summary>Which side the open bubble sits on.</summary>
    public bool BubbleOnLeft
    {
        get => _bubbleOnLeft;
        set
        {
            if (Set(ref _bubbleOnLeft, value))
            {
                RaiseBubbleVisibility();
            }
        }
    }

    public bool IsLeftBubbleVisible => IsMessageVisible && BubbleOnLeft;

    public bool IsRightBubbleVisible => IsMessageVisible && !BubbleOnLeft;

    /// <summary>The open help prompt, if any. Setting or clearing it redraws the bubble's wording,
    /// options and layout.</summary>
    public HelpPrompt? Help
    {
        get => _help;
        private set
        {
            if (!Set(ref _help, value))
            {
                return;
            }

            OnPropertyChanged(nameof(BubbleText));
            OnPropertyChanged(nameof(BubbleChoices));
            OnPropertyChanged(nameof(HasBubbleChoices));
            OnPropertyChanged(nameof(ShowsAskBox));
            OnPropertyChanged(nameof(ShowsIcons));
            RefreshMuteIcon();
            // The prompt may now fit differently; re-measure on the way in and out.
            OnPropertyChanged(nameof(BubbleMaxHeight));
            OnPropertyChanged(nameof(StageHeight));
            RaiseBubbleLayout();
            RaiseBubbleVisibility();
        }
    }

    /// <summary>The prompt's own text, or the ordinary speech when there is none.</summary>
    public string? BubbleText => _help?.Text ?? MessageText;

    /// <summary>The prompt's option buttons; empty when no prompt is open.</summary>
    public IReadOnlyList<HelpChoice> BubbleChoices => _help?.Choices ?? Array.Empty<HelpChoice>();

    public bool HasBubbleChoices => BubbleChoices.Count > 0;

    /// <summary>Whether the open help prompt carries the free-text ask box.</summary>
    public bool ShowsAskBox => _help?.ShowsAskBox ?? false;

    /// <summary>Whether the open help prompt shows its icon controls.</summary>
    public bool ShowsIcons => _help?.ShowsIcons ?? false;

    /// <summary>The mute button's glyph: <c>🔇</c> while audio is muted, <c>🔊</c> while it is on.</summary>
    public string MuteGlyph => _session.Preferences.AudioMuted ? "🔇" : "🔊";

    /// <summary>The button's tooltip — the action the next click performs.</summary>
    public string MuteTooltip => _session.Preferences.AudioMuted ? "Unmute" : "Mute";

    /// <summary>Re-read the mute button's icon and tooltip from the session preferences.</summary>
    public void RefreshMuteIcon()
    {
        OnPropertyChanged(nameof(MuteGlyph));
        OnPropertyChanged(nameof(MuteTooltip));
    }

    /// <summary>The tallest the bubble may grow: the pose's height for speech, taller for a help prompt.</summary>
    public double BubbleMaxHeight => _help is null ? CharacterHeight : 260;

    /// <summary>
    /// This is the room above the head that the bubble can overflow into. For speech it is
    /// CharacterHeight − 34. For a help prompt it is 260 − 34 = 226. It is clamped at zero so a
    /// character shorter than the anchor adds no negative height.
    /// </summary>
    private double HeadRoom => Math.Max(0, BubbleMaxHeight - HeadAnchor);

    public bool BubbleAbove
    {
        get => _bubbleAbove;
        set
        {
            if (Set(ref _bubbleAbove, value))
            {
                RaiseBubbleLayout();
            }
        }
    }

    public VerticalAlignment CharacterVerticalAlignment => _bubbleAbove ? VerticalAlignment.Bottom : VerticalAlignment.Top;

    public VerticalAlignment BubbleVerticalAlignment => _bubbleAbove ? VerticalAlignment.Bottom : VerticalAlignment.Top;

    public VerticalAlignment TailVerticalAlignment => _bubbleAbove ? VerticalAlignment.Bottom : VerticalAlignment.Top;

    /// <summary>
    /// When the bubble sits above, the bottom margin of CharacterHeight − HeadAnchor lifts the
    /// bubble's bottom edge to the head line. When it sits below, the top margin drops its top edge
    /// to the same line.
    /// </summary>
    public Thickness LeftBubbleMargin => _bubbleAbove
        ? new Thickness(0, 0, 2, CharacterHeight - HeadAnchor)
        : new Thickness(0, HeadAnchor, 2, 0);

    public Thickness RightBubbleMargin => _bubbleAbove
        ? new Thickness(2, 0, 0, CharacterHeight - HeadAnchor)
        : new Thickness(2, HeadAnchor, 0, 0);

    /// <summary>
    /// The −2 overlaps the tail onto the bubble's edge so no seam shows. The 10 and 14 offsets
    /// place the tail near the head line on each side.
    /// </summary>
    public Thickness LeftTailMargin => _bubbleAbove
        ? new Thickness(-2, 0, 0, 10)
        : new Thickness(-2, 14, 0, 0);

    public Thickness RightTailMargin => _bubbleAbove
        ? new Thickness(0, 0, -2, 10)
        : new Thickness(0, 14, -2, 0);

    private void RaiseBubbleLayout()
    {
        OnPropertyChanged(nameof(CharacterVerticalAlignment));
        OnPropertyChanged(nameof(BubbleVerticalAlignment));
        OnPropertyChanged(nameof(TailVerticalAlignment));
        OnPropertyChanged(nameof(LeftBubbleMargin));
        OnPropertyChanged(nameof(RightBubbleMargin));
        OnPropertyChanged(nameof(LeftTailMargin));
        OnPropertyChanged(nameof(RightTailMargin));
    }

    /// <summary>Raised with the id of the help option the user picked.</summary>
    public event Action<string>? ChoiceChosen;

    public ICommand ChooseCommand { get; }

    /// <summary>Show a help prompt on the bubble.</summary>
    public void ShowHelp(HelpPrompt prompt)
    {
        Help = prompt;
    }

    /// <summary>Close the help prompt: the wording reverts to ordinary speech and the option buttons go.</summary>
    public void ClearHelp()
    {
        Help = null;
    }

    #region Effect overlay

    /// <summary>A transient overlay image shown over the pose.</summary>
    public ImageSource? EffectImage
    {
        get => _effectImage;
        private set
        {
            if (Set(ref _effectImage, value))
            {
                OnPropertyChanged(nameof(IsEffectVisible));
            }
        }
    }

    public bool IsEffectVisible => _effectImage is not null;

    /// <summary>Show <paramref name="image"/> as the overlay for <paramref name="duration"/>; a later
    /// call replaces both the image and its deadline.</summary>
    public void FlashEffect(ImageSource? image, TimeSpan duration)
    {
        if (image is null)
        {
            return;
        }

        EffectImage = image;
        // The effect clock only advances while an overlay is showing, so this deadline counts from
        // now. A replacing call simply pushes the deadline out from the current clock.
        _effectUntil = _effectClock + duration;
    }

    #endregion

    /// <summary>The idle bob offset currently applied, device-independent units.</summary>
    public double IdleOffset
    {
        get => _idleOffset;
        private set => Set(ref _idleOffset, value);
    }

    /// <summary>The drag tilt in degrees, clamped to ±<see cref="MaxTilt"/>.</summary>
    public double TiltAngle
    {
        get => _tilt;
        set
        {
            // NaN and infinities become 0 before clamping, so a bad drag delta cannot leave the
            // body at an undefined angle. The tilt stays within ±13.
            if (Set(ref _tilt, Math.Clamp(double.IsFinite(value) ? value : 0, -MaxTilt, MaxTilt), nameof(TiltAngle)))
            {
                // The drawn tilt combines this value with the gesture's, so it is recomputed on
                // every change.
                UpdateBody();
            }
        }
    }

    /// <summary>The limbs and props drawn over the body during an activity; null otherwise.</summary>
    public RigView? Rig
    {
        get => _rig;
        private set => Set(ref _rig, value);
    }

    #region Activities, gestures and faces

    public ActivityKind? Activity => _activity.Kind;

    public bool IsSitting => _activity.IsSitting;

    /// <summary>Start an activity for <paramref name="seconds"/>. Only an idle pet with the rig artwork
    /// available and no gesture playing starts one; returns whether it started.</summary>
    public bool StartActivity(ActivityKind kind, double seconds)
    {
        bool started = false;
        Safe("Activity", () =>
        {
            // Rig artwork is loaded lazily, on the first activity request, and then reused.
            _rigImages ??= new RigImages(_session.Config, _session.Log);

            // An activity needs animation on, rig art present, the Idle state and no gesture. Any
            // failure leaves started false and changes nothing.
            if (!_session.AnimationEnabled || !_rigImages.Available || Engine.Machine.Current != PetState.Idle || _gesture.IsActive)
            {
                return;
            }

            _activity.Start(kind, seconds);
            _session.Log.Info($"Pet activity: {kind} for {seconds:0} s");
            started = true;
            // Refresh also runs UpdateTicker, which starts the clock the activity needs.
            Refresh();
        });
        return started;
    }

    public void FinishActivity()
    {
        Safe("Activity", () =>
        {
            _activity.Finish();
            // Finishing only re-evaluates the clock; the next tick's Refresh redraws the pose.
            UpdateTicker();
        });
    }

    public void CancelActivity()
    {
        Safe("Activity", () =>
        {
            if (!_activity.IsActive)
            {
                return;
            }

            // Refresh swaps the rigged body back for the plain pose straight away.
            _activity.Cancel();
            Refresh();
        });
    }

    public void PlayGesture(Gesture gesture)
    {
        Safe("Gesture", () =>
        {
            _gesture.Play(gesture);
            Refresh();
        });
    }

    public bool IsGesturing => _gesture.IsActive;

    /// <summary>Show a face pose for <paramref name="duration"/>.</summary>
    public void ShowFace(string pose, TimeSpan duration)
    {
        Safe("Face", () =>
        {
            _timedFace = pose;
            _timedFaceLeft = duration;
            Refresh();
        });
    }

    /// <summary>Hold a face pose until it is released.</summary>
    public void HoldFace(string? pose)
    {
        Safe("Face", () =>
        {
            _heldFace = pose;
            Refresh();
        });
    }

    public void ReleaseFace()
    {
        HoldFace(null);
    }

    public void StartTalking(TalkTrack track)
    {
        Safe("Talk", () =>
        {
            _talk = track;
            _talkElapsed = TimeSpan.Zero;
            Refresh();
        });
    }

    public void StopTalking()
    {
        Safe("Talk", () =>
        {
            if (_talk is null)
            {
                return;
            }

            _talk = null;
            Refresh();
        });
    }

    public bool IsTalking => _talk is not null;

    /// <summary>The mouth pose for the current talk level, by mood when the track has one.</summary>
    private string? TalkFace()
    {
        if (_talk is null)
        {
            return null;
        }

        int level = _talk.LevelAt(_talkElapsed);
        string? mood = _talk.Mood;
        if (mood is not null)
        {
            // Mood lines use keys of the form talk_<mood>_<level>. Without a mood, only levels 1–3
            // have a talk face; any other level, such as a closed mouth, leaves the engine's pose.
            return $"talk_{mood}_{level}";
        }

        return level switch
        {
            1 => "talk_1",
            2 => "talk_2",
            3 => "talk_3",
            _ => null,
        };
    }

    /// <summary>The face held briefly after a line ends, picked from its mood.</summary>
    private static string? AfterFace(TalkTrack line)
    {
        switch (line.Mood)
        {
            case "happy":
                if (line.Excited)
                {
                    // An excited happy line ends on "love" or "giggle" with equal odds.
                    return Random.Shared.NextDouble() < 0.5 ? "love" : "giggle";
                }

                // A calm happy line winks 35% of the time; otherwise it holds the happy closed
                // mouth.
                return Random.Shared.NextDouble() < 0.35 ? "wink" : "talk_happy_0";
            case "sad":
                return "talk_sad_0";
            case "curious":
                return "talk_curious_0";
            default:
                return null;
        }
    }

    #endregion

    /// <summary>Raised once for each new bubble message, with its key (empty when none) and its wording.</summary>
    public event Action<string, string>? MessageShown;

    public string? Gaze
    {
        get => _gaze;
        set
        {
            // The value is compared first so that re-sending the same gaze does not redraw.
            if (_gaze == value)
            {
                return;
            }

            _gaze = value;
            Safe("Gaze", Refresh);
        }
    }

    /// <summary>The gesture's body tilt combined with the drag tilt.</summary>
    public double BodyTilt
    {
        get => _bodyTilt;
        private set => Set(ref _bodyTilt, value);
    }

    /// <summary>Horizontal gesture offset, in device-independent units.</summary>
    public double BodyOffsetX
    {
        get => _bodyX;
        private set => Set(ref _bodyX, value);
    }

    /// <summary>Vertical gesture offset folded with the idle bob.</summary>
    public double BodyOffsetY
    {
        get => _bodyY;
        private set => Set(ref _bodyY, value);
    }

    public double BodyScaleX
    {
        get => _bodyScaleX;
        private set => Set(ref _bodyScaleX, value);
    }

    public double BodyScaleY
    {
        get => _bodyScaleY;
        private set => Set(ref _bodyScaleY, value);
    }

    /// <summary>Face overrides only apply in states whose pose can take a face.</summary>
    private bool FaceCanChange => Engine.Machine.Current is PetState.Idle
        or PetState.Speaking or PetState.Happy or PetState.Curious or PetState.Resting;

    /// <summary>The face pose that replaces the engine's pose, in priority order: gesture, held face,
    /// timed face, activity, talk, then the idle gaze. Null when none applies or its art is missing.</summary>
    private string? FaceOverride()
    {
        if (!FaceCanChange)
        {
            return null;
        }

        // The first non-null source wins. The gaze only shows while Idle and not talking, so
        // talking or a state change takes over from it.
        string? face = _gesture.Face
            ?? _heldFace
            ?? _timedFace
            ?? _activity.Frame?.Face
            ?? TalkFace()
            ?? (Engine.Machine.Current == PetState.Idle && _talk is null ? _gaze : null);

        // A face without artwork falls back to the engine's pose rather than a missing-art
        // placeholder.
        if (face is null || _session.Config.ResolvePosePath(face) is null)
        {
            return null;
        }

        return face;
    }

    private void UpdateBody()
    {
        MotionFrame motion = MotionFrame.Rest;
        if (_session.AnimationEnabled)
        {
            motion = _gesture.Body;

            // Breathing is layered on top of the gesture motion, and only while Resting with idle
            // animation on. With animation off the body stays at rest.
            if (Engine.Machine.Current == PetState.Resting && _session.Preferences.IdleAnimation)
            {
                motion = motion.Then(Gestures.Breathing(_breathClock));
            }
        }

        double height = CharacterHeight;
        // The drag tilt is capped at ±13. The combined tilt is capped at ±20, so a gesture can add
        // at most 7 degrees on top of a full drag.
        BodyTilt = Math.Clamp(_tilt + motion.Tilt, -20, 20);
        // Motion offsets are fractions of the character's height. For example, X = 0.05 at height
        // 200 moves the body 10 units.
        BodyOffsetX = motion.X * height;
        // The idle bob from the engine is added under the gesture's vertical motion, so both show
        // at once.
        BodyOffsetY = IdleOffset + motion.Y * height;
        BodyScaleX = motion.ScaleX;
        BodyScaleY = motion.ScaleY;
    }

    /// <summary>Set while the pointer is held to tilt the body, so the tick leaves the angle where the
    /// cursor put it until the hold ends.</summary>
    public bool IsTilting { get; set; }

    public double ImageLeft => _imageRect.Left;

    public double ImageTop => _imageRect.Top;

    public double ImageWidth => _imageRect.Width;

    public double ImageHeight => _imageRect.Height;

    public SlotRect ImageRect => _imageRect;

    public string? AnimationLabel => _animationLabel;

    public bool IsTicking => _ticker.IsRunning;

    public bool IsGliding => _glide is not null;

    /// <summary>Turns animation on or off and saves the choice.</summary>
    public bool AnimationEnabled
    {
        get => Engine.AnimationEnabled;
        set
        {
            Safe("Animation toggle", () =>
            {
                Engine.AnimationEnabled = value;
                _session.Settings.AnimationEnabled = value;
                _session.SaveSettings();
            });
        }
    }

    /// <summary>A one-line diagnostic summary of state, pose, clock and assets.</summary>
    public string Describe()
    {
        PetStateMachine machine = Engine.Machine;
        // A hidden pet reports "—". A shown pet with no resolved key reports MISSING. When a frame
        // animation is playing, the label replaces both.
        string pose = Engine.IsHidden ? "—" : _resolvedPoseKey ?? "MISSING";
        if (_poseIsFallback)
        {
            pose += " (fallback)";
        }

        if (_animationLabel is not null)
        {
            pose = "anim " + _animationLabel;
        }

        return $"state {machine.Current}{(machine.IsPaused ? " · paused" : "")} · pose {pose} · {machine.TimeInState.TotalSeconds:0.0}s · "
            + $"clock {(_ticker.IsRunning ? "on" : "off")}{(IsGliding ? " · gliding" : "")} · "
            + $"assets {_session.AssetReport.OkCount}/{_session.AssetReport.Checks.Count}";
    }

    public void OnShown()
    {
        Safe("Open", () => Engine.OnPanelOpened(DateTimeOffset.Now));
    }

    public void ReactToClick()
    {
        Safe("Click", Engine.ReactToClick);
    }

    #region Glide

    public void StartGlide(Glide glide)
    {
        Safe("Glide", () =>
        {
            _glide = glide;
            Engine.BeginMove(glide.Direction);
            UpdateTicker();
        });
    }

    public void CancelGlide()
    {
        // Without an active glide, cancelling does not call EndMove, so the engine is only told
        // about moves it was told began.
        if (_glide is null)
        {
            return;
        }

        // The field is cleared before EndMove so a tick cannot advance the glide while the engine
        // is ending the move.
        _glide = null;
        Safe("Cancel glide", Engine.EndMove);
    }

    #endregion

    /// <summary>Lets the host pause the clock while it is inactive.</summary>
    public void SetHostActive(bool active)
    {
        _hostActive = active;
        UpdateTicker();
    }

    /// <summary>Advance the animation clock by <paramref name="delta"/>.</summary>
    public void Advance(TimeSpan delta)
    {
        OnTick(delta);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first; OnTick, Refresh and UpdateTicker all check it and do nothing
        // afterwards.
        _disposed = true;
        _glide = null;
        _ticker.Tick -= OnTick;
        _ticker.Dispose();
        Engine.Changed -= Refresh;
        // Handlers are dropped so subscribers are not kept alive by this object.
        GlideMoved = null;
        GlideCompleted = null;
        PropertyChanged = null;
        _session.Log.Info("Companion view-model disposed");
    }

    private void OnTick(TimeSpan delta)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            Engine.Tick(delta);
            _gesture.Advance(delta);

            // An activity only runs while the pet is idle.
            if (_activity.IsActive && Engine.Machine.Current != PetState.Idle)
            {
                // The activity is cancelled before it advances, so it never plays a frame outside
                // Idle.
                _activity.Cancel();
            }

            _activity.Advance(delta);

            if (_timedFace is not null)
            {
                // The face's remaining time counts down by each tick's delta, and the face is
                // cleared once it reaches zero or below.
                _timedFaceLeft -= delta;
                if (_timedFaceLeft <= TimeSpan.Zero)
                {
                    _timedFace = null;
                }
            }

            if (Engine.Machine.Current == PetState.Resting)
            {
                _breathClock += delta.TotalSeconds;
            }

            if (_talk is not null)
            {
                _talkElapsed += delta;
                // When a line ends, its after-face takes over as a 1.4 s timed face. This replaces
                // any timed face already showing.
                if (_talkElapsed >= _talk.Duration)
                {
                    string? after = AfterFace(_talk);
                    if (after is not null)
                    {
                        _timedFace = after;
                        _timedFaceLeft = TimeSpan.FromMilliseconds(1400);
                    }

                    _talk = null;
                }
            }

            // A released tilt eases back to upright.
            if (!IsTilting && Math.Abs(_tilt) > 0.05)
            {
                // An eased tilt shrinks by 20% per tick. From the full 13 degrees it falls under
                // 0.05 after 25 ticks (about 0.83 s). Then the next branch snaps it to exactly 0.
                TiltAngle = _tilt * 0.8;
            }
            else if (!IsTilting && _tilt != 0)
            {
                TiltAngle = 0;
            }

            if (_effectImage is not null)
            {
                _effectClock += delta;
                if (_effectClock >= _effectUntil)
                {
                    EffectImage = null;
                }
            }

            // A local copy is used because a GlideMoved handler may replace or cancel _glide.
            Glide? glide = _glide;
            if (glide is not null)
            {
                ScreenPoint point = glide.Advance(delta);
                GlideMoved?.Invoke(point);

                // A handler may have replaced or cancelled the glide.
                if (glide.IsComplete && ReferenceEquals(glide, _glide))
                {
                    // The glide is cleared before EndMove and GlideCompleted, so a completion
                    // handler may start a new glide without it being wiped.
                    _glide = null;
                    Engine.EndMove();
                    GlideCompleted?.Invoke();
                }
            }

            Refresh();
        }
        catch (Exception ex)
        {
            _session.Log.Error("Tick failed; stopping animation clock", ex);
            _glide = null;
            _ticker.Stop();
            try
            {
                Engine.ResetToHome();
            }
            catch
            {
                // Already failing; keep the companion up.
            }
        }
    }

    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        // A loaded animation frame takes precedence over everything. Face overrides, rig and
        // missing-art labels apply only on the pose path below.
        if (!Engine.IsHidden
            && Engine.CurrentClip is { } clip
            && Engine.CurrentFrame is { } frame
            && _session.Frames.Get(clip, frame.Index) is { } bitmap)
        {
            PoseImage = bitmap;
            Rig = null;
            MissingArtLabel = null;
            // Frames have no pose key. The tape then finds no mouth anchor and hides, and Describe
            // shows the animation label.
            _resolvedPoseKey = null;
            _poseIsFallback = false;
            SetImage(
                FramePlacement.ForFrame(frame, clip.CharacterHeight, _session.Config.PoseMetrics, _poseFrame, CharacterWidth, CharacterHeight),
                $"{clip.Key}#{frame.Index}");
        }
        else
        {
            // Even when hidden, the pose is still looked up so Describe can report its key. Only
            // the image is withheld.
            PoseLookup pose = _session.Poses.Get(FaceOverride() ?? Engine.CurrentPoseKey);
            _resolvedPoseKey = pose.ResolvedKey;
            _poseIsFallback = pose.IsFallback;
            PoseImage = Engine.IsHidden ? null : pose.Image;

            RigView? rig = null;
            // The body is rigged only during an activity frame, with rig art loaded and a pose
            // that RigImages accepts. Otherwise Rig is cleared.
            if (!Engine.IsHidden
                && _activity.Frame is { } rigFrame
                && _rigImages is { } images
                && pose.ResolvedKey is { } key
                && RigImages.CanRig(key)
                && images.Body(key, pose.Image) is { } body)
            {
                PoseImage = body;
                rig = new RigView(rigFrame, _poseFrame, images.ArmL, images.ArmR, images.FootL, images.FootR, images.Book, images.Magnifier);
            }

            Rig = rig;
            // The label names the requested key, not the fallback actually drawn.
            MissingArtLabel = !Engine.IsHidden && pose.IsMissing
                ? CharacterName + " artwork missing: " + pose.RequestedKey
                : null;
            SetImage(FramePlacement.ForPose(CharacterWidth, CharacterHeight), null);
        }

        // This order matters. Text comes before its announcement. The tape is placed after the
        // pose and image rect are settled. The ticker is decided last, once every animating source
        // is up to date.
        MessageText = Engine.Messages.CurrentText;
        AnnounceNewMessage();
        IdleOffset = Engine.IdleOffset;
        UpdateBody();
        UpdateTape();
        UpdateTicker();
    }

    #region Mouth tape

    /// <summary>Turns the muted-intro tape over the mouth on or off.</summary>
    public void SetMuteIntroActive(bool active)
    {
        if (_muteIntroActive == active)
        {
            return;
        }

        _muteIntroActive = active;
        UpdateTape();
    }

    public ImageSource? TapeImage => _session.Effect("pet/ui/pet_mouth_tape.png");

    public bool IsTapeVisible => _tapeVisible;

    public double TapeLeft => _tapeRect.Left;

    public double TapeTop => _tapeRect.Top;

    public double TapeWidth => _tapeRect.Width;

    public double TapeHeight => _tapeRect.Height;

    /// <summary>Shows the tape while the muted intro is active, audio is muted and the current pose has
    /// a known mouth anchor.</summary>
    public void UpdateTape()
    {
        // The && chain short-circuits, so ApplyTape, which also moves the tape, only runs when
        // every earlier condition holds.
        bool visible = _muteIntroActive
            && _session.Preferences.AudioMuted
            && PoseImage is not null
            && _resolvedPoseKey is { } key
            && _session.MouthAnchors.TryGetValue(key, out var anchor)
            && TapeImage is { } tape
            && ApplyTape(anchor, tape);

        if (visible == _tapeVisible)
        {
            return;
        }

        _tapeVisible = visible;
        OnPropertyChanged(nameof(IsTapeVisible));
    }

    private bool ApplyTape((double, double) anchor, ImageSource tape)
    {
        double width = _imageRect.Width * TapeShare;
        // The tape keeps its own aspect ratio, and falls back to 0.65 when its width is unknown.
        // For example, a 200-wide image gives a 50-wide tape; a 400×160 tape art then makes it 20
        // high.
        double height = tape.Width > 0 ? width * tape.Height / tape.Width : width * 0.65;
        // Anchors are fractions of the pose image, and the tape is centred on them. For example,
        // anchor (0.5, 0.6) on a 200×300 image with a 50×20 tape gives left 75 and top 170.
        SlotRect rect = new(
            anchor.Item1 * _imageRect.Width - width / 2,
            anchor.Item2 * _imageRect.Height - height / 2,
            width,
            height);

        if (rect != _tapeRect)
        {
            _tapeRect = rect;
            OnPropertyChanged(nameof(TapeLeft));
            OnPropertyChanged(nameof(TapeTop));
            OnPropertyChanged(nameof(TapeWidth));
            OnPropertyChanged(nameof(TapeHeight));
            // The unmute hint is placed relative to the tape, so it moves whenever the tape does.
            RaiseNotice();
        }

        // A zero-width image yields no visible tape, even though the rectangle is still stored.
        return width > 0;
    }

    /// <summary>The unmute hint sits beside the tape, on the side away from the bubble.</summary>
    public double NoticeLeft => IsLeftBubbleVisible
        ? _tapeRect.Left + _tapeRect.Width + 6
        : _tapeRect.Left - NoticeWidth - 6;

    /// <summary>
    /// The hint is centred vertically on the tape.
    /// </summary>
    public double NoticeTop => _tapeRect.Top + _tapeRect.Height / 2 - NoticeHeight / 2;

    public string NoticeText => IsLeftBubbleVisible
        ? "◀ Double-click to unmute"
        : "Double-click to unmute ▶";

    private void RaiseNotice()
    {
        OnPropertyChanged(nameof(NoticeLeft));
        OnPropertyChanged(nameof(NoticeTop));
        OnPropertyChanged(nameof(NoticeText));
    }

    #endregion

    private void AnnounceNewMessage()
    {
        string? key = Engine.Messages.CurrentKey;
        string? text = Engine.Messages.CurrentText;
        if (text is null)
        {
            // Clearing on no text means the same message shown again after a gap is announced
            // again.
            _announcedKey = _announcedText = null;
            return;
        }

        // Refresh runs every tick, so an unchanged key and text are not re-announced.
        if (text == _announcedText && key == _announcedKey)
        {
            return;
        }

        _announcedKey = key;
        _announcedText = text;
        // Subscribers get an empty key rather than null when the message has none.
        MessageShown?.Invoke(key ?? string.Empty, text);
    }

    /// <summary>Runs the clock only while something animates and the host is active.</summary>
    private void UpdateTicker()
    {
        if (_disposed)
        {
            return;
        }

        bool idleMotion = Engine.Machine.Current == PetState.Resting
            && _session.AnimationEnabled
            && _session.Preferences.IdleAnimation;

        // An inactive host stops the clock regardless of any pending animation. Reactivating
        // re-evaluates the same list.
        bool needed = _hostActive
            && (Engine.RequiresTicks
                || _glide is not null
                || Math.Abs(_tilt) > 0.05
                || _gesture.IsActive
                || _timedFace is not null
                || idleMotion
                || _talk is not null
                || _activity.IsActive);

        if (needed && !_ticker.IsRunning)
        {
            _ticker.Start();
            return;
        }

        if (!needed && _ticker.IsRunning)
        {
            _ticker.Stop();
        }
    }

    private void SetImage(SlotRect rect, string? animationLabel)
    {
        // The label is stored even when the rectangle is unchanged. It raises no change
        // notification, so readers poll it.
        _animationLabel = animationLabel;
        if (rect == _imageRect)
        {
            return;
        }

        _imageRect = rect;
        OnPropertyChanged(nameof(ImageLeft));
        OnPropertyChanged(nameof(ImageTop));
        OnPropertyChanged(nameof(ImageWidth));
        OnPropertyChanged(nameof(ImageHeight));
    }

    /// <summary>The fallback pose's full canvas, or a default square when it cannot be read.</summary>
    private static PixelRect FullPoseCanvas(PetConfig config)
    {
        string? path = config.ResolvePosePath(config.FallbackPose);
        if (path is not null && PngInfo.TryRead(path) is { } info)
        {
            return new PixelRect(0, 0, info.Width, info.Height);
        }

        // This 1254-pixel square is used when the fallback pose cannot be resolved or read.
        return new PixelRect(0, 0, 1254, 1254);
    }

    private void RaiseBubbleVisibility()
    {
        OnPropertyChanged(nameof(IsMessageVisible));
        OnPropertyChanged(nameof(IsLeftBubbleVisible));
        OnPropertyChanged(nameof(IsRightBubbleVisible));
        // The hint's side and wording follow which bubble is visible.
        RaiseNotice();
    }

    /// <summary>Logs an unexpected failure from a UI-driven transition without taking the companion
    /// down.</summary>
    private void Safe(string action, Action body)
    {
        try
        {
            body();
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so the caller carries on with whatever state
            // the body reached before throwing.
            _session.Log.Error(action + " failed", ex);
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises nothing and returns false. Setters rely on this to skip dependent
        // notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
