using PetCompanion.Core.Placement;

namespace PetCompanion.Core
{
    public interface IPetCompanion
    {
        bool IsVisible { get; }

        void Show();
        void Hide();
        /// <summary>
        /// Flips visibility and returns the result.
        /// </summary>
        bool Toggle();

        void ReactToClick();
        void PlayGreeting();
        void PlaySuccess();
        void PlayThinking();
        void PlayError();
        void Listen();
        void PointLeft();
        void PointRight();
        void ReturnToIdle();

        /// <summary>Deliver a named caption.</summary>
        bool Say(string messageKey);

        /// <summary>Requests a movement to the given top-left position.</summary>
        bool MoveTo(ScreenPoint characterTopLeft, bool animate = true);

        /// <summary>Requests a movement home.</summary>
        bool MoveHome(bool animate = true);
    }
}
