using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Chat;

/// <summary>
/// One step of the work panel: its stage and its line. <see cref="Text"/> and
/// <see cref="IsCurrent"/> notify, so a bound list updates in place.
/// </summary>
public sealed class ActivityStepViewModel : INotifyPropertyChanged
{
    public ActivityStepViewModel(string stage, string text)
    {
        Stage = stage;
        Text = text;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The step's name (Reading, Working, Done, …).</summary>
    public string Stage { get; }

    private string _text = "";

    /// <summary>The line shown for the step.</summary>
    public string Text
    {
        get => _text;
        private set
        {
            // Equal values raise no change event, so bindings do not refresh on no-op sets.
            if (_text == value) return;
            _text = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
    }

    /// <summary>Replaces the line with "12s · Stage", the duration rounded down to at least one second.</summary>
    public void SetDuration(TimeSpan duration)
    {
        // Truncated to whole seconds with a floor of one: 12.9 s shows "12s · Done", and 0.3 s
        // shows "1s · Done".
        Text = $"{Math.Max(1, (int)duration.TotalSeconds)}s · {Stage}";
    }

    /// <summary>
    /// A new step starts as the current one, so the caller clears IsCurrent on the previous step.
    /// </summary>
    private bool _isCurrent = true;

    /// <summary>Whether this is the live step.</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            if (_isCurrent == value) return;
            _isCurrent = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
        }
    }
}
