#region Namespaces
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
#endregion

namespace Tortabex
{
    // Captured when the window closes so a reopen resumes the same style.
    public class ThemeWindowState
    {
        public System.Collections.Generic.Dictionary<string, PresentationDetail>? CategoryDetails { get; set; }
        public string? Description { get; set; }
        public bool Background { get; set; }
        public bool ProjectLines { get; set; }
        public string? SelectedThemeName { get; set; }
        public byte[]? WallsColor { get; set; }
        public byte[]? RoofsColor { get; set; }
        public byte[]? FloorsColor { get; set; }
        public byte[]? HighlightColor { get; set; }
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>? CategoryAssignments { get; set; }
    }

    /// <summary>
    /// Manual mode is used because the command opens no transaction itself; changes are left to the
    /// session.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ThemeGeneratorCommand : IExternalCommand
    {
        /// <summary>
        /// These statics hold at most one live tool window across command runs. All of them are
        /// cleared together in the Closed handler.
        /// </summary>
        private static ThemeGeneratorWindow? _window;
        private static Document? _windowDocument;
        private static ThemeWindowState? _lastState;
        private static PresentationSession? _session;
        
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument? uidoc = commandData.Application.ActiveUIDocument;
                Document? doc = uidoc?.Document; // Access document directly
                if (doc == null)
                {
                    message = "No active document found.";
                    return Result.Failed;
                }
                return ToolManager.ExecuteTool(PixyToolCatalog.ThemeGenerator, uidoc!, doc, ExecuteInternal)
                    ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Forwards view changes to the live session; once the session is
        /// gone, the handler unsubscribes itself.</summary>
        private static void ViewChanged(object? sender, ViewActivatedEventArgs args)
        {
            // The handler stays registered on the application after the window closes. The first
            // view change with no session removes it.
            if (_session != null) _session.ActiveViewChanged(args.CurrentActiveView);
            else if (sender is UIApplication app) app.ViewActivated -= ViewChanged;
        }

        private void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            try
            {
                // A reopen for the same, still valid document brings the existing window forward
                // instead of opening a second one. Another document falls through and gets a fresh
                // window.
                if (_windowDocument?.IsValidObject == true && _windowDocument.Equals(doc) &&
                    ModelessToolHost.TryResurface(_window))
                    return;

                // The presentation session belongs to the document it was built on; a
                // window for another document closes rather than painting over this one.
                if (_window?.IsLoaded == true) _window.Close();
                
                // _lastState is null on the first opening, and the window then starts with its
                // defaults.
                var themeWindow = new ThemeGeneratorWindow(_lastState);
                
                var session = new PresentationSession(doc, themeWindow);
                themeWindow.RequestApply = session.Apply;
                themeWindow.RequestPreview = session.Preview;
                themeWindow.RequestTargets = session.ChooseTargets;
                themeWindow.RequestRevert = session.Revert;

                // Capture state on close — the same prefill path that reopening uses.
                themeWindow.Closed += (_, _) =>
                {
                    // Capture failures are only logged, so the statics below are still reset and
                    // the next run opens cleanly.
                    try { _lastState = CaptureState(themeWindow); }
                    catch (Exception ex) { System.Diagnostics.Trace.TraceWarning(ex.Message); }
                    _session = null;
                    _window = null;
                    _windowDocument = null;
                };

                // Modeless but owned by Revit's window handle.
                ModelessToolHost.OwnByRevit(themeWindow, () => doc);
                // Fields are set before Show so that a second command run during startup finds
                // this window.
                _window = themeWindow;
                _windowDocument = doc;
                themeWindow.Show();
                // _session is assigned only after Show. If Show throws, ViewChanged sees no
                // session and unsubscribes itself.
                _session = session;

                // Let the session follow view changes.
                uidoc.Application.ViewActivated -= ViewChanged;
                // Removing the handler first keeps it attached once, however many times the
                // command runs.
                uidoc.Application.ViewActivated += ViewChanged;
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show($"Error starting Theme Generator: {ex.Message}", "Pixy", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resolve a Revit category by its language-independent name. Presets name
        /// categories in English; Category.Name follows the app locale, so match the
        /// well-known name first and only fall back to a localized name a user typed.
        /// </summary>
        internal static Category? ResolveCategory(Document doc, string categoryName)
        {
            // Blank names resolve to nothing rather than matching a category by chance.
            if (string.IsNullOrWhiteSpace(categoryName))
                return null;

            if (ThemePresets.CategoryIds.TryGetValue(categoryName, out var builtIn))
                return Category.GetCategory(doc, builtIn);

            return GetCategoryByName(doc, categoryName);
        }

        internal static Category? GetCategoryByName(Document doc, string categoryName)
        {
            foreach (Category cat in doc.Settings.Categories)
            {
                // The comparison ignores case, and the first matching category wins.
                if (string.Equals(cat.Name, categoryName, StringComparison.OrdinalIgnoreCase))
                    return cat;
            }
            return null;
        }

        /// <summary>
        /// CategoryDetails is copied so later edits in the closing window don't change the saved
        /// state. CategoryAssignments and the colour arrays are stored as the same references.
        /// </summary>
        internal static ThemeWindowState CaptureState(ThemeGeneratorWindow themeWindow)
        {
            return new ThemeWindowState
            {
                Description = themeWindow.StyleDescription,
                Background = themeWindow.BackgroundSelected,
                ProjectLines = themeWindow.ProjectLinesSelected,
                SelectedThemeName = themeWindow.SelectedThemeName,
                WallsColor = themeWindow.WallsColor,
                RoofsColor = themeWindow.RoofsColor,
                FloorsColor = themeWindow.FloorsColor,
                HighlightColor = themeWindow.HighlightColor,
                CategoryDetails = new System.Collections.Generic.Dictionary<string, PresentationDetail>(themeWindow.CategoryDetails),
                CategoryAssignments = themeWindow.CategoryAssignments
            };
        }
    }
    /// <summary>
    /// How one category is presented: projection and cut values (1 to 16), surface
    /// transparency (0 to 100) and whether to keep the cut hatch. Null leaves that
    /// part unset.
    /// </summary>
    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    public sealed record PresentationDetail(int? Projection = null, int? Cut = null, int? Transparency = null, bool PreserveHatch = false)
    {
        /// <summary>
        /// Each null part passes. For example, (Projection 17) fails and (Transparency 0) passes.
        /// </summary>
        internal bool Valid =>
            Projection is null or >= 1 and <= 16 &&
            Cut is null or >= 1 and <= 16 &&
            Transparency is null or >= 0 and <= 100;

        // Rejects oversized or invalid input as a whole rather than reading part of it.
        internal static bool TryRead(string? json, out System.Collections.Generic.Dictionary<string, PresentationDetail> result)
        {
            // Result is always assigned: it is empty on failure, and an empty dictionary is also
            // what blank input yields.
            result = new System.Collections.Generic.Dictionary<string, PresentationDetail>();
            if (string.IsNullOrWhiteSpace(json))
                return true;

            // The length cap stops the parser from running on very large text. The 256-entry limit
            // below also bounds how many categories can be styled.
            if (json!.Length > 24000)
                return false;

            try
            {
                var decoded = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, PresentationDetail>>(json);
                // A JSON null, a blank key, a null value or any single out-of-range entry rejects
                // the whole map. Unknown members are also rejected through the Disallow attribute.
                if (decoded == null || decoded.Count > 256 ||
                    decoded.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Value?.Valid != true))
                    return false;
                result = decoded;
                return true;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }
    }
}
