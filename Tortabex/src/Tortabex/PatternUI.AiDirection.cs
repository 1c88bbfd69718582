/*
 * Sends pattern-panel settings through the tool-settings propose-then-apply flow against the
 * pattern tool's schema: any problem other than "No changes to make." stops the call and returns
 * the problems joined, and a proposal is applied only when it has changes. The alternative path
 * records the values and can start generation. The direction path keeps the first panel snapshot
 * for restoring, closes an open explorer, and returns a preset built from the direction. A
 * visual-tree walker and a selection filter for category-bearing, non-view-specific elements sit
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using Polygon = NetTopologySuite.Geometries.Polygon;
using MediaColor = System.Windows.Media.Color;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        /// <summary>What the line-drawing tool is being run for.</summary>
        private enum LineAction
        {
            Pick,
            Boundary,
            /// <summary>
            /// An alias with the same underlying value as Boundary, so the two compare equal and
            /// cannot both be cases of one switch.
            /// </summary>
            SetBoundary = Boundary,
            SetPlane,
            Refresh,
            Generate,
        }

        /// <summary>
        /// Every visual descendant of the given type, depth first.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int count = 0;
            // GetChildrenCount throws for nodes that are not Visual or Visual3D; the catch leaves
            // count at 0, so such a node contributes no descendants instead of ending the walk.
            try { count = VisualTreeHelper.GetChildrenCount(root); }
            catch { }
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // A matching child is yielded before its own subtree, and the walk still descends
                // below matches, so nested matches are returned too.
                if (child is T match) yield return match;
                foreach (var inner in Descendants<T>(child))
                    yield return inner;
            }
        }

        /// <summary>An explorer alternative: its values set on the panel, and generated when rebuild is asked.</summary>
        internal Task<string> ApplyAlternativeAsync(System.Collections.Generic.Dictionary<string, string> values, bool rebuild)
            => PixySetPatternSettingsAsync(values, rebuild);

        private async Task<string> PixySetPatternSettingsAsync(
            System.Collections.Generic.Dictionary<string, string> values, bool generate)
        {
            var proposal = await Pet.ToolSettings.PixyToolSettings.ProposeAsync(Pet.ToolSettings.PatternToolSettings.Schema.ToolId, values, CancellationToken.None);
            // "No changes to make." is not treated as an error. If the values already match the
            // panel, Problems holds only that entry and HasChanges is false, so nothing is applied
            // and the result is "Set." (or "Set, and generating.").
            if (proposal.Problems.Any(p => p != "No changes to make."))
                return string.Join("=", proposal.Problems);

            if (proposal.HasChanges)
            {
                var applied = await Pet.ToolSettings.PixyToolSettings.ApplyAsync(proposal.ProposalId, CancellationToken.None);
                if (!applied.Applied)
                    return applied.Problem ?? PixyLocalizer.T("Could not apply.");
            }

            Pet.PixyActivity.Record("pattern", "set " + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)));
            // Runs the Generate button's click handler directly, with this window as the sender.
            if (generate) GeneratePattern_Click(this, new RoutedEventArgs());
            return generate ? PixyLocalizer.T("Set, and generating.") : PixyLocalizer.T("Set.");
        }

        /// <summary>
        /// Apply a suggested direction's base settings and return the preset
        /// the explorer should start from, or the reason it could not apply.
        /// The panel as it was before the first direction is kept so it can
        /// be restored.
        /// </summary>
        /// <summary>A suggestion card's direction applied to the panel: the explorer preset, or the reason it could not apply.</summary>
        internal Task<(string? problem, ExplorerPreset? preset)> PrepareDirectionAsync(PatternAiDirection d) => ApplyAiDirectionAsync(d);

        private async Task<(string? problem, ExplorerPreset? preset)> ApplyAiDirectionAsync(PatternAiDirection d)
        {
            // The snapshot is taken before proposing so that it reflects the panel before this
            // direction's changes. It is discarded if the direction fails.
            var before = SnapshotPanel();
            var values = d.Base.ToDictionary(kv => kv.Key, kv => kv.Value);
            var proposal = await Pet.ToolSettings.PixyToolSettings.ProposeAsync(Pet.ToolSettings.PatternToolSettings.Schema.ToolId, values, CancellationToken.None);
            var problems = proposal.Problems.Where(p => p != "No changes to make.").ToList();
            if (problems.Count > 0)
                return (string.Join("=", problems), null);

            if (proposal.HasChanges)
            {
                var applied = await Pet.ToolSettings.PixyToolSettings.ApplyAsync(proposal.ProposalId, CancellationToken.None);
                if (!applied.Applied)
                    return (applied.Problem ?? PixyLocalizer.T("Could not apply."), null);
            }

            // Only the first successful direction stores its snapshot, so applying several
            // directions in a row still restores to the panel as it was before the first of them.
            if (_beforeAiDirection == null)
                _beforeAiDirection = before;

            Pet.PixyActivity.Record("pattern", "direction " + d.Name + ": " + string.Join(", ", d.Base.Select(v => v.Key + "=" + v.Value)));

            try
            {
                // Any error from closing the explorer is ignored, and the preset is still
                // returned.
                if (_explorer != null && _explorer.IsLoaded)
                    _explorer.Close();
            }
            catch { }

            // Axes is copied into a new list rather than shared with the direction.
            return (null, new ExplorerPreset
            {
                Heading = d.Name,
                Axes = d.Axes.ToList(),
                TargetPercent = d.TargetPercent,
                MinPieceCm = d.MinPieceCm,
                PreferEven = d.PreferEven,
            });
        }
    }

    /// <summary>Allows any model element that has a category.</summary>
    public class AnyElementSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Rejects elements without a category and elements owned by a single view, so only model
        /// elements can be picked.
        /// </summary>
        public bool AllowElement(Element elem)
            => elem.Category != null && !elem.ViewSpecific;

        /// <summary>
        /// Always returns false, so picks of faces, edges or points are refused and only whole
        /// elements pass the filter.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ point) => false;
    }
}
