using System;
using Autodesk.Revit.DB;

namespace Tortabex.Bim
{
    // Session-scoped toggle for the Bim output. The value is kept in memory and
    // persisted through the per-user DalvaLia settings file, never in the document.
    internal static class ZalnoNiaState
    {
        static bool _enabled;
        static bool _loaded;

        // Raised when the toggle value OR the active-document context changes.
        public static event Action Changed;

        public static bool Enabled
        {
            get { EnsureLoaded(); return _enabled; }
        }

        static bool _activeDocumentIsFamily;

        public static bool ActiveDocumentIsFamily
        {
            get { return _activeDocumentIsFamily; }
            private set { _activeDocumentIsFamily = value; }
        }

        public static void Initialize()
        {
            _loaded = false;
            EnsureLoaded();
        }

        static void EnsureLoaded()
        {
            // The flag is set before the load so a failing load is not retried on every read;
            // Initialize is the only way to force a fresh read.
            if (_loaded) return;
            _loaded = true;
            try
            {
                // A missing settings object or a false value both leave the toggle off.
                _enabled = DalvaLia.Core.Settings.Load()?.BimOutputEnabled == true;
            }
            catch
            {
                _enabled = false;
            }
        }

        public static void Set(bool enabled)
        {
            EnsureLoaded();
            // An unchanged value skips the settings write and raises no event.
            if (_enabled == enabled) return;
            // The in-memory value changes even if saving fails below, so the toggle can differ
            // from the file until the next load.
            _enabled = enabled;

            // Write through the existing per-user Settings file.
            try
            {
                // The file is reloaded rather than cached so other settings written since start-up
                // are kept on save.
                var s = DalvaLia.Core.Settings.Load();
                if (s != null)
                {
                    s.BimOutputEnabled = enabled;
                    s.Save();
                }
            }
            catch
            {
            }

            Raise();
        }

        public static void UpdateDocumentContext(Document activeDocument)
        {
            // A null document counts as a project document, so closing the last document clears
            // the family flag.
            bool fam = activeDocument?.IsFamilyDocument == true;
            if (fam == ActiveDocumentIsFamily) return;
            ActiveDocumentIsFamily = fam;
            Raise();
        }

        // On only when the toggle is ON and the document is a non-null
        // project (not family) document.
        public static bool IsOn(Document doc)
        {
            return Enabled && doc != null && !doc.IsFamilyDocument;
        }

        static void Raise()
        {
            try { Changed?.Invoke(); }
            catch (Exception) { /* never let a subscriber throw into the UI */ }
        }
    }
}
