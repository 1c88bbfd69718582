using System;
using System.Collections.Generic;
using System.ComponentModel;
using PetCompanion.Core.Config;
using PetCompanion.Core.Messages;

namespace PetCompanion.Wpf.Settings
{
    public sealed class PetSettingsViewModel : INotifyPropertyChanged
    {
        private readonly PetPreferences _original;
        private readonly double _configuredSpeechSeconds;
        private readonly string _introTemplate;
        // What the name box holds, as typed. Draft only gets the cleaned name, so the box has to remember the raw text rather
        // than read it back out of the draft, or the box would be rewritten while the person types.
        private string _nameText;

        /// <summary>Examples only. The text box does not enforce them; users can type any valid one- or two-word name.</summary>
        public IReadOnlyList<string> NameSuggestions { get; } = new[] { "Pixy", "Buddy", "Mochi", "Pip" };

        public PetSettingsViewModel(PetPreferences current, double configuredSpeechSeconds, string settingsPath, string logDirectory,
                                    string? introTemplate = null)
        {
            _original = current;
            _configuredSpeechSeconds = configuredSpeechSeconds;
            SettingsPath = settingsPath;
            LogDirectory = logDirectory;
            Draft = current.Clone();
            // A null duration means "recommended"; any stored number means a fixed duration.
            _useDefaultSpeechDuration = !Draft.SpeechSeconds.HasValue;
            _speechSeconds = Draft.SpeechSeconds ?? configuredSpeechSeconds;
            // The template must contain {name} for the preview to show the chosen name.
            _introTemplate = string.IsNullOrWhiteSpace(introTemplate) ? "Hi! I'm {name}. Let's make your Revit workflow easier!" : introTemplate;
            _nameText = Draft.DisplayName;
        }

        public PetPreferences Draft { get; private set; }

        public string CompanionName
        {
            get => _nameText;
            set
            {
                value ??= string.Empty;
                // Without this check, writing back the same text would raise change events for
                // every binding that depends on the name.
                if (value == _nameText) return;            // no change
                _nameText = value;
                // Draft always holds a usable name: text that cleans to null falls back to Pixy.
                Draft.CompanionName = PetPreferences.CleanName(value) ?? "Pixy";
                Raise(nameof(CompanionName));
                RaiseName();
            }
        }

        public string DisplayName => Draft.DisplayName;

        /// <summary>The companion reading a line with its own name in it — so the person hears what the name does before saving it.</summary>
        public string NamePreview => MessageCatalog.Personalize(_introTemplate, DisplayName);

        /// <summary>A blank name keeps Pixy, and a cleaned name can differ from what was typed; say which, because what lands in the box is not what will be saved.</summary>
        public string? NameNote
        {
            get
            {
                string? cleaned = PetPreferences.CleanName(_nameText);
                if (cleaned is null) return "A blank name keeps Pixy.";
                // The typed text is compared after trimming, so spaces at the ends alone do not
                // trigger the note.
                return cleaned == _nameText.Trim() ? null : $"Will be saved as “{cleaned}”.";
            }
        }

        /// <summary>Put one of <see cref="NameSuggestions"/> in the box, ready to save as is or tweak.</summary>
        public void UseSuggestedName(string name) => CompanionName = name;

        public bool AudioMuted
        {
            get => Draft.AudioMuted;
            set
            {
                if (Draft.AudioMuted == value) return;
                Draft.AudioMuted = value;
                Raise(nameof(AudioMuted));
                Raise(nameof(AudioControlsEnabled));
            }
        }

        public double AudioVolume
        {
            get => Draft.AudioVolume;
            set
            {
                // Keep the volume finite and within 0..1.
                value = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.6;
                // The small tolerance stops slider jitter from raising a change event for every
                // tiny step.
                if (Math.Abs(Draft.AudioVolume - value) < 0.0001) return;
                Draft.AudioVolume = value;
                Raise(nameof(AudioVolume));
            }
        }

        public bool SoundEffects
        {
            get => Draft.SoundEffects;
            set
            {
                if (Draft.SoundEffects == value) return;
                Draft.SoundEffects = value;
                Raise(nameof(SoundEffects));
            }
        }

        public bool SpokenMessages
        {
            get => Draft.SpokenMessages;
            set
            {
                if (Draft.SpokenMessages == value) return;
                Draft.SpokenMessages = value;
                Raise(nameof(SpokenMessages));
            }
        }

        public bool AudioControlsEnabled => !Draft.AudioMuted;

        /// <summary>A copy of the draft, so the new audio settings can be heard before the window closes.</summary>
        public PetPreferences AudioPreview() => Draft.Clone();

        public string SettingsPath { get; }
        public string LogDirectory { get; }
        public string SchemaVersionText => "Settings format version 9";

        public double MinScale => 0.6;
        public double MaxScale => 1.6;
        public double MinSpeed => 0.5;
        public double MaxSpeed => 2;
        public double MinSpeechSeconds => 1.5;

        /// <summary>15 s at most.</summary>
        public double MaxSpeechSeconds => 15;

        /// <summary>
        /// "Recommended" is persisted as null. If writing this as a number made the value look custom, the next ordinary visit to
        /// the settings page would silently turn the whole set into a fixed duration.
        /// </summary>
        private bool _useDefaultSpeechDuration;

        public bool UseDefaultSpeechDuration
        {
            get => _useDefaultSpeechDuration;
            set
            {
                if (_useDefaultSpeechDuration == value) return;
                _useDefaultSpeechDuration = value;
                Raise(nameof(UseDefaultSpeechDuration));
                // SpeechSeconds is raised too, because its getter switches between the configured
                // value and the custom value.
                Raise(nameof(SpeechSeconds));
            }
        }

        private double _speechSeconds;

        public double SpeechSeconds
        {
            // The custom value is kept while "recommended" is on, so switching back restores what
            // the person had set.
            get => UseDefaultSpeechDuration ? _configuredSpeechSeconds : _speechSeconds;
            set
            {
                // Setting a value does not turn off UseDefaultSpeechDuration; while that flag is
                // on, the new value is stored but not shown.
                if (Math.Abs(_speechSeconds - value) < 0.001) return;
                _speechSeconds = value;
                Raise(nameof(SpeechSeconds));
            }
        }

        /// <summary>The companion's saved position is to be forgotten.</summary>
        public bool ResetPositionRequested { get; private set; }

        /// <summary>Pet Setup is to be run again.</summary>
        public bool RestartSetupRequested { get; private set; }

        /// <summary>
        /// A short account of tutorial progress: explained tools, hidden hints, finished tutorials and the one in progress.
        /// </summary>
        public string ProgressSummary
        {
            get
            {
                var d = Draft;
                string current = d.CurrentTutorialId == null
                    ? "No tutorial in progress."
                    : $"In progress: {d.CurrentTutorialId}, step {d.CurrentTutorialStep.GetValueOrDefault() + 1}.";
                return $"{d.ExplainedTools.Count} tool(s) explained · {d.DismissedHints.Count} hint(s) hidden · " +
                       $"{d.CompletedTutorials.Count} tutorial(s) finished. {current}";
            }
        }

        public void ForgetTutorialProgress()
        {
            Draft.CompletedTutorials.Clear();
            Draft.CurrentTutorialId = null;
            Draft.CurrentTutorialStep = null;
            Raise(nameof(ProgressSummary));
        }

        public void ShowHintsAgain()
        {
            Draft.DismissedHints.Clear();
            Draft.ExplainedTools.Clear();
            Raise(nameof(ProgressSummary));
        }

        public void ForgetSavedPosition()
        {
            ResetPositionRequested = true;
            Raise(nameof(ResetPositionRequested));
        }

        /// <summary>
        /// No event is raised here, unlike ForgetSavedPosition, so nothing bound to this flag
        /// updates.
        /// </summary>
        public void RequestRestartSetup() => RestartSetupRequested = true;

        /// <summary>Return the editable settings to this build's recommended values while keeping the name, the setup flag and tutorial progress.</summary>
        public void RestoreDefaults()
        {
            var recommended = PetPreferences.Recommended();
            recommended.OnboardingCompleted = Draft.OnboardingCompleted;
            recommended.CompanionName = Draft.CompanionName;
            // Fresh lists are made so the new Draft never shares a collection with the one it
            // replaces.
            recommended.ExplainedTools = new List<string>(Draft.ExplainedTools);
            recommended.DismissedHints = new List<string>(Draft.DismissedHints);
            recommended.CompletedTutorials = new List<string>(Draft.CompletedTutorials);
            recommended.CurrentTutorialId = Draft.CurrentTutorialId;
            recommended.CurrentTutorialStep = Draft.CurrentTutorialStep;
            // Swapping in a whole new Draft changes every bound value, so RaiseAll follows.
            Draft = recommended;
            _useDefaultSpeechDuration = true;
            _speechSeconds = _configuredSpeechSeconds;
            RaiseAll();
        }

        public PetPreferences Result()
        {
            var result = Draft.Clone();
            // A null value saves "recommended", so a later change to the configured default still
            // applies.
            result.SpeechSeconds = UseDefaultSpeechDuration ? null : _speechSeconds;
            // The Settings page never changes the setup flag; neither Apply nor OK counts as the first-use introduction being completed.
            result.OnboardingCompleted = _original.OnboardingCompleted;
            // Normalize runs on the copy, so the draft still being edited keeps its values.
            result.Normalize();
            return result;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Everything shown that follows from the name.</summary>
        private void RaiseName()
        {
            Raise(nameof(DisplayName));
            Raise(nameof(NamePreview));
            Raise(nameof(NameNote));
        }

        /// <summary>Every property the view binds, after the Draft has been replaced.</summary>
        private void RaiseAll()
        {
            // RaiseAll must also raise any new property that reads from Draft, or that property
            // will show stale data after RestoreDefaults.
            Raise(nameof(Draft));
            Raise(nameof(AudioMuted));
            Raise(nameof(AudioVolume));
            Raise(nameof(SoundEffects));
            Raise(nameof(SpokenMessages));
            Raise(nameof(AudioControlsEnabled));
            RaiseName();
            Raise(nameof(UseDefaultSpeechDuration));
            Raise(nameof(SpeechSeconds));
            Raise(nameof(ProgressSummary));
        }

        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
