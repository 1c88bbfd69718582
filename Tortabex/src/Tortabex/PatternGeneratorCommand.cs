/*
 * Opens one modeless pattern window for Revit, or brings back the one already open. Execute passes
 * ExecuteInternal to ToolManager.ExecuteTool and turns its result or exception into a Revit
 * Result. The static fields outlive each run: _window marks the open window, and _lastState
 * carries the state saved on close into the next window. Before the window shows, its opacity is
 * set to zero while the title text in its visual and logical trees is set, and the opacity is
 * restored after it loads.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows.Media;

namespace Tortabex
{
    [Transaction(TransactionMode.Manual)]
    public class PatternGeneratorCommand : IExternalCommand
    {
        /// <summary>
        /// Null whenever no window is open; the Closed handler resets it.
        /// </summary>
        static PatternUI           _window;
        static StraightPatternWindowState _lastState;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var succeeded = ToolManager.ExecuteTool(
                    "G?;CG0B5> C/@09=5=85 Tortabex",
                    commandData.Application.ActiveUIDocument,
                    commandData.Application.ActiveUIDocument.Document,
                    ExecuteInternal);
                // A false result is reported as Cancelled, not Failed.
                return succeeded ? Result.Succeeded : Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Revit shows the exception text through the out parameter; the result is still
                // Cancelled.
                message = ex.Message;
                return Result.Cancelled;
            }
        }

        void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            try
            {
                // If the open window could be resurfaced, stop here so a second window is never
                // created.
                if (ModelessToolHost.TryResurface(_window))
                {
                    return;
                }

                // _lastState is null on the first run and holds the state saved on the last close
                // after that.
                var patternUI = new PatternUI(
                    doc,
                    uidoc,
                    _lastState);
                
                RenameMergedUi(patternUI);

                // State is saved before the preview is cleared, and each step has its own try so a
                // failure in one never skips the rest.
                patternUI.Closed += (_, __) =>
                {
                    try
                    {
                        _lastState = patternUI.GetState();
                    }
                    catch
                    {
                        // Best-effort state capture; never block dialog close.
                    }

                    // Without this reset, the next run would try to resurface a closed window.
                    _window = null;

                    try
                    {
                        patternUI.ClearModelPreview();
                    }
                    catch
                    {
                        // Best-effort cleanup; never block dialog close.
                    }
                };
                    
                ModelessToolHost.OwnByRevit(patternUI);
                _window = patternUI;
                patternUI.Show();
            }
            catch (Exception ex)
            {
                // Errors while building the window are shown here and do not reach Execute's
                // catch.
                ModernMessageBox.Show("4998Z:Q>TAD?k:kB>H=B>ML" + ex.Message,
                    "G?;CG0B5> C/@09=5=85 Tortabex",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        internal static bool VerifyPatternLicenseForGeneration()
        {
            // Returns false when IsDevDebug is true; otherwise returns the HasFeatureAccess
            // result.
            if ("G?;CG0B5> C/@09=5=85 Tortabex".IsDevDebug())
            {
                return false;
            }
            
            return "G?;CG0B5> C/@09=5=85 Tortabex".HasFeatureAccess();
        }

        static void RenameMergedUi(System.Windows.Window window)
        {
            // Zero opacity hides the window until the second text pass, which restores this saved
            // value.
            var originalOpacity = window.Opacity;
            window.Opacity = 0;
            window.Title = "G?;CG0B5> C/@09=5=85 Tortabex";

            // This first pass only reaches elements that exist before load, because templates are
            // applied later.
            ReplaceLogicalTitleText(window);
            ReplaceTitleText(window);
            window.Loaded += (_, __) =>
            {
                window.Title = "G?;CG0B5> C/@09=5=85 Tortabex";

                // Queued at Loaded priority, so it runs after the Loaded event, when the visual
                // tree is built.
                window.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        ReplaceTitleText(window);
                        ReplaceLogicalTitleText(window);
                        window.Opacity = originalOpacity;
                    }),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            };
        }

        /// <summary>
        /// Walks the visual tree depth first, which reaches template parts that the logical tree
        /// does not.
        /// </summary>
        static void ReplaceTitleText(System.Windows.DependencyObject parent)
        {
            if (parent == null)
            {
                return;
            }

            if (parent is System.Windows.Controls.TextBlock textBlock &&
                textBlock.Text == "G?;CG0B5> C/@09=5=85 Tortabex")
            {
                textBlock.Text = "G?;CG0B5> C/@09=5=85 Tortabex";
            }

            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var index = 0; index < childCount; index++)
            {
                ReplaceTitleText(VisualTreeHelper.GetChild(parent, index));
            }
        }

        static void ReplaceLogicalTitleText(object parent)
        {
            if (parent == null)
            {
                return;
            }

            if (parent is System.Windows.Controls.TextBlock textBlock &&
                textBlock.Text == "G?;CG0B5> C/@09=5=85 Tortabex")
            {
                textBlock.Text = "G?;CG0B5> C/@09=5=85 Tortabex";
            }

            // Logical children can be plain objects such as strings, so the walk stops at anything
            // that is not a DependencyObject.
            if (!(parent is System.Windows.DependencyObject dependencyObject))
            {
                return;
            }

            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(dependencyObject))
            {
                ReplaceLogicalTitleText(child);
            }
        }
    }
}
