using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Wpf.Audio;

/// <summary>
/// Everything the pet sounds like: the configured effect cues and its spoken lines. Lines are
/// rendered off the UI thread – the Windows voice shaped by <see cref="PetVoice"/>, or
/// <see cref="PetBabble"/> when Windows has no voice – and the mouth follows them through
/// <see cref="TalkStarted"/>. The user's preferences are read on every call, so mute and volume
/// apply at once.
/// </summary>
public sealed class PetAudio : IDisposable
{
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

    private readonly AudioSettings _settings;
    private readonly Func<PetPreferences> _preferences;
    private readonly IPetLog _log;
    private readonly object _gate = new();
    // Rendering takes a while; it has its own lock so stopping a line never waits for one.
    private readonly object _voiceGate = new();

    // PlaySound reads an async memory sound after the call returns, so the bytes stay pinned
    // until the next sound replaces them.
    private GCHandle _playing;
    private WindowsVoice? _voice;
    private bool _voiceTried;
    private string? _unavailable;
    private int _line;
    private bool _talking;
    private bool _disposed;

    public PetAudio(AudioSettings settings, Func<PetPreferences> preferences, IPetLog log)
    {
        _settings = settings;
        _preferences = preferences;
        _log = log;
    }

    /// <summary>Raised, on a worker thread, when a spoken line starts playing.</summary>
    public event Action<TalkTrack>? TalkStarted;

    /// <summary>Raised, on any thread, when the line ends or is cut off.</summary>
    public event Action? TalkStopped;

    /// <summary>Plays an effect cue, when effects are on and the config names a sound for it.</summary>
    public void Play(SoundCue cue)
    {
        var prefs = _preferences();
        // A line being spoken wins over a cue: one sound plays at a time.
        if (_disposed || prefs.AudioMuted || !prefs.SoundEffects || _talking) return;
        if (!_settings.Effects.TryGetValue(cue.ConfigKey(), out var path) || !PetAssets.Exists(path)) return;
        try
        {
            byte[] wav;
            using (var stream = PetAssets.OpenRead(path))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                wav = copy.ToArray();
            }
            PlayWav(WavVolume.Scale(wav, prefs.AudioVolume));
        }
        catch (Exception ex) { _log.Warn($"Pet audio: cue {cue} failed: {ex.Message}"); }
    }

    /// <summary>Speaks a line, cutting off the one before it, when spoken messages are allowed.</summary>
    public void Speak(string text)
    {
        var prefs = _preferences();
        if (_disposed || string.IsNullOrWhiteSpace(text) || !prefs.AllowsSpokenMessages) return;
        SpeakWith(text, prefs.AudioVolume, prefs.DisplayName, null);
    }

    /// <summary>Stops the line being spoken, if any.</summary>
    public void StopSpeaking()
    {
        bool wasTalking;
        lock (_gate)
        {
            // A new line number makes any line still rendering drop itself.
            _line++;
            wasTalking = _talking;
            _talking = false;
            if (wasTalking) StopWav();
        }
        if (wasTalking) TalkStopped?.Invoke();
    }

    /// <summary>
    /// Plays <paramref name="text"/> with settings not yet saved, and says what happened through
    /// <paramref name="feedback"/>, which may be called on a worker thread.
    /// </summary>
    public void Preview(PetPreferences draft, string text, Action<string> feedback)
    {
        if (_disposed) return;
        if (draft.AudioMuted) { feedback("Sound is muted, so there is nothing to hear."); return; }
        if (!draft.SpokenMessages) { feedback("Spoken messages are off; turn them on to hear the voice."); return; }
        SpeakWith(text, draft.AudioVolume, draft.DisplayName, feedback);
    }

    public void Dispose()
    {
        if (_disposed) return;
        StopSpeaking();
        _disposed = true;
        StopWav();
        lock (_voiceGate)
        {
            _voice?.Dispose();
            _voice = null;
        }
    }

    private void SpeakWith(string text, double volume, string name, Action<string>? feedback)
    {
        StopSpeaking();
        int line;
        lock (_gate) line = _line;
        var spoken = text.Length > _settings.MaxSpokenCharacters ? text[.._settings.MaxSpokenCharacters] : text;
        Task.Run(() =>
        {
            try
            {
                var (wav, how) = Render(spoken, volume, name);
                var track = TalkTrack.FromWav(wav).WithMoodOf(spoken);
                lock (_gate)
                {
                    // Stopped or replaced while rendering.
                    if (line != _line || _disposed) return;
                    _talking = true;
                    PlayWav(wav);
                }
                TalkStarted?.Invoke(track);
                feedback?.Invoke(how);
                _ = EndLineAfter(line, track.Duration);
            }
            catch (Exception ex)
            {
                _log.Warn("Pet audio: speech failed: " + ex.Message);
                feedback?.Invoke("The voice could not be played: " + ex.Message);
            }
        });
    }

    private async Task EndLineAfter(int line, TimeSpan duration)
    {
        await Task.Delay(duration).ConfigureAwait(false);
        lock (_gate)
        {
            if (line != _line || !_talking) return;
            _talking = false;
        }
        TalkStopped?.Invoke();
    }

    /// <summary>The Windows voice, pitched and shaped into the pet's; the babble voice when Windows has none.</summary>
    private (byte[] Wav, string How) Render(string text, double volume, string name)
    {
        var voice = Voice(out var unavailable);
        if (voice is not null)
        {
            var mood = PetExpression.MoodOf(text);
            short[]? recording;
            int rate;
            lock (_voiceGate) recording = voice.RenderMarkup(PetExpression.Markup(text, mood), _settings.SpeechRate, out rate);
            if (recording is { Length: > 0 })
                return (PetVoice.Make(recording, rate, volume, voice.IsFemale, name, mood), $"Playing {name}'s voice at {volume:P0}.");
        }
        var babble = PetBabble.Render(text, volume, name);
        return (babble, unavailable is null
            ? $"Playing {name}'s voice at {volume:P0}."
            : $"{unavailable} Playing {name}'s babble voice at {volume:P0}.");
    }

    /// <summary>The Windows voice, created on first use; null, with the reason, when Windows has none.</summary>
    private WindowsVoice? Voice(out string? unavailable)
    {
        lock (_voiceGate)
        {
            if (!_voiceTried && !_disposed)
            {
                _voiceTried = true;
                _voice = WindowsVoice.TryCreate(out _unavailable, preferFemale: true);
                if (_voice is null) _log.Info("Pet audio: " + _unavailable);
            }
            unavailable = _voice is null ? _unavailable : null;
            return _voice;
        }
    }

    private void PlayWav(byte[] wav)
    {
        lock (_gate)
        {
            StopWav();
            _playing = GCHandle.Alloc(wav, GCHandleType.Pinned);
            PlaySound(_playing.AddrOfPinnedObject(), IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT);
        }
    }

    private void StopWav()
    {
        lock (_gate)
        {
            if (!_playing.IsAllocated) return;
            // Stopping first: the pinned bytes must outlive the sound that reads them.
            PlaySound(IntPtr.Zero, IntPtr.Zero, 0);
            _playing.Free();
        }
    }
}
