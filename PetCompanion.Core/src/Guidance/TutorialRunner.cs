using System;
using System.Linq;
using PetCompanion.Core.Config;

namespace PetCompanion.Core.Guidance
{
    /// <summary>
    /// Walks a <see cref="Tutorial"/> one step at a time, remembering how far the user got so a
    /// tutorial can be paused and resumed rather than lost.
    /// </summary>
    /// <remarks>
    /// Pure state and no UI. The window decides what the pet looks at; this decides what the
    /// step is and when a tutorial ends.
    /// </remarks>
    public sealed class TutorialRunner
    {
        private readonly PetPreferences _preferences;

        public TutorialRunner(PetPreferences preferences)
        {
            _preferences = preferences;
        }

        /// <summary>Raised whenever the saved progress changes.</summary>
        public event Action ProgressChanged;

        public Tutorial? Current { get; private set; }
        public int Index { get; private set; }

        public bool IsRunning => Current != null;
        public TutorialStep Step => Current != null && Index >= 0 && Index < Current.Steps.Count
            ? Current.Steps[Index] : null;
        public bool IsFirstStep => Index == 0;
        public bool IsLastStep => Current != null && Index == Current.Steps.Count - 1;

        /// <summary>"Step 2 of 5", for the window title and for the pet to say.</summary>
        public string Position => Current != null ? $"Step {Index + 1} of {Current.Steps.Count}" : "";

        /// <summary>
        /// Starts <paramref name="tutorial"/>, resuming part way through when the user had stopped
        /// there last time — provided it is still the same tutorial. Returns the step now showing.
        /// </summary>
        public TutorialStep Start(Tutorial tutorial)
        {
            Current = tutorial;
            Index = 0;
            // The saved step is used only when it names this tutorial and lies strictly between 0
            // and the step count, so a tutorial that has since shrunk restarts at step 1 rather
            // than indexing past its end.
            if (string.Equals(_preferences.CurrentTutorialId, tutorial.Id, StringComparison.OrdinalIgnoreCase)
                && _preferences.CurrentTutorialStep is { } saved && saved > 0 && saved < tutorial.Steps.Count)
            {
                Index = saved;
            }
            // Saving at once means a restart with no saved place now records step 0 for this
            // tutorial.
            Save();
            return Step;
        }

        /// <summary>The tutorial the user had started but not finished, if any is still in the catalog.</summary>
        public Tutorial? Resumable(GuidanceCatalog guidance)
        {
            if (_preferences.CurrentTutorialId == null) return null;
            var t = guidance.FindTutorial(_preferences.CurrentTutorialId);
            // A saved step of 0 does not count as resumable, so a tutorial started but never
            // advanced is not offered again.
            return t != null && _preferences.CurrentTutorialStep is { } step && step > 0 && step < t.Steps.Count
                ? t : null;
        }

        /// <summary>
        /// Moves on and returns the step now showing. Stepping past the last one finishes the
        /// tutorial, which is recorded as completed.
        /// </summary>
        public TutorialStep Next()
        {
            if (Current == null) return null;
            // Stepping from the last step finishes the tutorial and returns null, so callers treat
            // null as "done".
            if (IsLastStep) { Complete(); return null; }
            Index++;
            Save();
            return Step;
        }

        /// <summary>Steps back one, stopping at the first. Returns the step now showing.</summary>
        public TutorialStep Back()
        {
            // At the first step nothing changes or is saved; the current step is returned
            // unchanged.
            if (Current == null || IsFirstStep) return Step;
            Index--;
            Save();
            return Step;
        }

        /// <summary>
        /// Stops without finishing and keeps the place, so the tutorial can be resumed.
        /// </summary>
        public void Pause()
        {
            if (Current == null) return;
            _preferences.CurrentTutorialId = Current.Id;
            _preferences.CurrentTutorialStep = Index;
            // The saved place is kept in preferences while the in-memory state is cleared, which
            // is what lets Resumable find it again.
            Current = null;
            Index = 0;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Abandons the tutorial and forgets where the user was. Distinct from <see cref="Pause"/>,
        /// which keeps the place.
        /// </summary>
        public void Abandon()
        {
            Current = null;
            Index = 0;
            // The event fires only when something was actually cleared, so abandoning with nothing
            // saved raises nothing.
            if (_preferences.CurrentTutorialId != null || _preferences.CurrentTutorialStep != null)
            {
                _preferences.CurrentTutorialId = null;
                _preferences.CurrentTutorialStep = null;
                ProgressChanged?.Invoke();
            }
        }

        private void Complete()
        {
            var finished = Current;
            Current = null;
            Index = 0;
            // The saved place is cleared before marking completion, so a finished tutorial is
            // never also offered for resume.
            _preferences.CurrentTutorialId = null;
            _preferences.CurrentTutorialStep = null;
            // The completed list gets each id once, compared case-insensitively.
            if (finished != null &&
                !_preferences.CompletedTutorials.Contains(finished.Id, StringComparer.OrdinalIgnoreCase))
            {
                _preferences.CompletedTutorials.Add(finished.Id);
            }
            ProgressChanged?.Invoke();
        }

        private void Save()
        {
            if (Current == null) return;
            _preferences.CurrentTutorialId = Current.Id;
            _preferences.CurrentTutorialStep = Index;
            ProgressChanged?.Invoke();
        }

        /// <summary>Whether the user has already worked through <paramref name="tutorialId"/>.</summary>
        public bool IsCompleted(string tutorialId) =>
            _preferences.CompletedTutorials.Contains(tutorialId, StringComparer.OrdinalIgnoreCase);
    }
}
