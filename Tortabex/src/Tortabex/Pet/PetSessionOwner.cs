/*
 * Holds at most one lazily created pet companion for a plug-in session. Toggle creates the
 * companion through the supplied factory on first use and flips its visibility. Dispose tears the
 * companion down and then invokes the release callback, and only its first call does anything.
 */
using System;

namespace Tortabex.Pet
{
    /// <summary>Owns one late-bound floating-pet implementation for a plug-in session.</summary>
    public sealed class PetSessionOwner : IDisposable
    {
        private readonly Func<PetCompanion.Core.IPetCompanion> _create;
        private readonly Action _release;
        private PetCompanion.Core.IPetCompanion _companion;
        private bool _disposed;

        public PetSessionOwner(
            Func<PetCompanion.Core.IPetCompanion> create,
            Action release)
        {
            _create = create ?? throw new ArgumentNullException(nameof(create));
            _release = release ?? throw new ArgumentNullException(nameof(release));
        }

        public PetCompanion.Core.IPetCompanion Current => _companion;

        /// <summary>Creates the optional pet only after the caller has enabled it.</summary>
        public bool Toggle()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PetSessionOwner));
            // Created only on the first Toggle, so a session that never shows the pet never calls
            // the factory.
            if (_companion == null) _companion = _create();

            bool visibleBefore = _companion.IsVisible;
            bool visibleAfter = _companion.Toggle();
            // Hiding a visible pet is accepted. Only a pet that was hidden and stays hidden counts
            // as a failure: before false and after false throws.
            if (!visibleBefore && !visibleAfter)
                throw new InvalidOperationException("The floating pet did not become visible.");
            return visibleAfter;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // The release callback still runs when disposing or hiding the companion throws, and
            // the companion reference is cleared either way.
            try
            {
                if (_companion is IDisposable disposable) disposable.Dispose();
                else _companion?.Hide();
            }
            finally
            {
                _companion = null;
                _release();
            }
        }
    }
}
