/*
 * Connects the pattern window's controls to the Pet tool-settings layer so that layer can read and
 * set each control, know when each one applies, see the chosen host faces and start generation.
 * AttachPetSettings fills a PetSettingsBinder with predicates that close over the window, then
 * hands its Bind method to PixyToolSettings.Attach under the pattern tool's id. Bind registers
 * every control under a key with an enablement predicate. It fills any unset delegate field with
 * the binder's own method, and the cached delegates are reused on later calls. GenerationKey
 * combines the selected faces, the material and the native-line state into one string, and it
 * throws when that state belongs to another document or is out of date. FillRadios keeps the voids
 * and solids radios and the two fill checkboxes in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex;

public partial class PatternUI
{
    /// <summary>
    /// Lets Pet read and drive the pattern controls, pick the host faces and start Generate.
    /// </summary>
    private void AttachPetSettings()
    {
        // When _fillRadios is null, both radio fields stay null, and SetFillMode then sets the
        // checkboxes directly.
        var c = new PetSettingsBinder { window = this, voidsRadio = _fillRadios?.voidsRadio, solidsRadio = _fillRadios?.solidsRadio };
        // The predicates below call currentType each time they run, so they follow the combo's
        // selection at that moment rather than the type selected at attach time.
        c.currentType = CurrentPatternTypeName;
        c.isVoronoi = () => c.currentType() == Voronoi;
        c.fadeOn = IsFadeOn;
        c.solidsOn = () => _createSolidsCheckbox?.IsChecked == true;
        c.isLab = () => IsLabType(c.currentType());
        c.isMotif = () => c.currentType() == PatternLab.PatternLabCatalog.Motif;
        c.isSoftDepth = () => PatternLab.DepthStyles.IsSoft(CurrentDepthStyle);
        c.openAreaOn = IsOpenAreaOn;
        // Bind is passed as the callback that registers the controls against the pattern tool's
        // schema id.
        Pet.ToolSettings.PixyToolSettings.Attach(this, Pet.ToolSettings.PatternToolSettings.Schema.ToolId, c.Bind);
    }

    private FillRadios _fillRadios;

    /// <summary>
    /// Holds single delegate instances for Bind and GenerationKey. The static fields are filled
    /// with ??= on first use and then reused.
    /// </summary>
    private sealed class CachedLambdas
    {
        public static readonly CachedLambdas Instance = new CachedLambdas();
        public static Func<bool> AlwaysTrueCache;
        public static Func<string, string> IdentityCache;

        /// <summary>
        /// Used as the enablement predicate of the open-area toggle, so that toggle is enabled
        /// regardless of pattern type.
        /// </summary>
        internal bool AlwaysTrue() => true;
        /// <summary>
        /// Used as the OrderBy key selector so face keys sort by their own text.
        /// </summary>
        internal string Identity(string key) => key;
    }

    private sealed partial class PetSettingsBinder
    {
        /// <summary>
        /// Delegates set in AttachPetSettings keep their values. Delegate fields that are still
        /// null are assigned the binder's methods with ??= inside Bind, so a delegate set
        /// beforehand takes precedence.
        /// </summary>
        public PatternUI window;
        public System.Windows.Controls.RadioButton voidsRadio;
        public System.Windows.Controls.RadioButton solidsRadio;
        public Func<string> currentType;
        public Func<bool> isVoronoi, fadeOn, solidsOn, isLab, isMotif, isSoftDepth, openAreaOn;
        public Func<string> getFillMode, describeContext, generateBlocker, statusText;
        public Func<string, bool> setFillMode;
        public Func<bool> scaleEnabled, spacingEnabled, labCellEnabled, labRibEnabled, labVarEnabled, labDriverEnabled, labXEnabled, labYEnabled, labAngleEnabled, labReachEnabled, labFadeEnabled, labTextEnabled, labDepthEnabled, labSeedEnabled, labInvertEnabled, softGapEnabled, softEdgesEnabled, edgeRoundnessEnabled, edgeSoftnessEnabled, materialEnabled, fadeAngleEnabled, arrangementAmountEnabled, thicknessAmountEnabled, isGenerating;
        public Func<IEnumerable<Element>> pickedHosts;
        public Func<UIApplication, IEnumerable<Element>> activeHosts;
        public Action generate, refreshPreview;
        public Func<PatternUI.FaceSelectionItem, string> faceKey;
        public Func<UIApplication, string> generationKey;
        public Action<string> onGenerateFailed;

        internal bool IsSoftEdgesOn() => window._softEdgesToggle?.IsChecked == true;

        /// <summary>
        /// Resolves the material name in three steps. A null or invalid id gives the adn() name.
        /// Next, the id is looked up in the _petMaterials (name, id) pairs. Failing that, the
        /// button label is used with the ado() prefix removed, and a label without that prefix
        /// gives adn() again.
        /// </summary>
        internal string GetMaterialName()
        {
            if (window._selectedMaterialId == null || window._selectedMaterialId == ElementId.InvalidElementId)
                return bva.epy.adn();
            foreach (var m in window._petMaterials)
                if (m.Item2.Equals(window._selectedMaterialId))
                    return m.Item1;
            // cD() is the fallback text used when the button or its content is null.
            string label = window._materialBtn?.Content?.ToString() ?? bva.epy.cD();
            if (!label.StartsWith(bva.epy.ado(), StringComparison.Ordinal))
                return bva.epy.adn();
            return label.Substring(bva.epy.ado().Length);
        }

        /// <summary>
        /// Matches are case-insensitive. The adn() name clears the selection to InvalidElementId.
        /// An unknown name returns false and leaves the current selection alone. A null button
        /// returns false even for a valid name.
        /// </summary>
        internal bool SetMaterialByName(string value)
        {
            if (window._materialBtn == null) return false;
            if (string.Equals(value, bva.epy.adn(), StringComparison.OrdinalIgnoreCase))
            {
                window._selectedMaterialId = ElementId.InvalidElementId;
                window._materialBtn.Content = bva.epy.HT();
                return true;
            }
            // If two materials differ only in case, the first one in _petMaterials wins.
            foreach (var m in window._petMaterials)
                if (string.Equals(m.Item1, value, StringComparison.OrdinalIgnoreCase))
                {
                    window._selectedMaterialId = m.Item2;
                    // The button text is built with the same ado() prefix that GetMaterialName
                    // removes, so the two methods round-trip.
                    window._materialBtn.Content = bva.epy.ado() + m.Item1;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// The adn() entry comes first. Distinct ignores case and keeps the first occurrence, so a
        /// material whose name matches that entry in a different case is folded into it.
        /// </summary>
        internal IReadOnlyList<string> ListMaterialNames()
            => new[] { bva.epy.adn() }
                .Concat(window._petMaterials.Select(m => m.Item1))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Each call registers one control with a key and an enablement predicate. The scale and
        /// spacing boxes are each registered twice, once under a key gated by !isVoronoi and once
        /// under a key gated by isVoronoi. The three open-area slider entries index
        /// _openAreaSliders, so that array needs at least three elements. Generate receives the
        /// blocker, the action, the busy check, the status text, the key builder and the failure
        /// handler together.
        /// </summary>
        internal void Bind(Pet.ToolSettings.ToolBinder b)
        {
            b.Combo(bva.epy.pf(), window._patternTypeCb, null, false)
                .Custom(bva.epy.pG(), getFillMode ??= GetFillMode, setFillMode ??= SetFillMode, null, null)
                .TextBox(bva.epy.tL(), window._scaleTextbox, scaleEnabled ??= ScaleEnabled)
                .TextBox(bva.epy.aaX(), window._scaleTextbox, isVoronoi)
                .TextBox(bva.epy.aaW(), window._spacingTextbox, spacingEnabled ??= SpacingEnabled)
                .TextBox(bva.epy.aaw(), window._spacingTextbox, isVoronoi)
                .TextBox(bva.epy.aFc(), window._thicknessTextbox, null)
                .TextBox(bva.epy.aax(), window._labCellTb, labCellEnabled ??= LabCellEnabled)
                .TextBox(bva.epy.aBc(), window._labRibTb, labRibEnabled ??= LabRibEnabled)
                .Slider(bva.epy.aaY(), window._labVarSlider, labVarEnabled ??= LabVarEnabled)
                .Combo(bva.epy.aaP(), window._labDriverCb, labDriverEnabled ??= LabDriverEnabled, false)
                .TextBox(bva.epy.aBD(), window._labXTb, labXEnabled ??= LabXEnabled)
                .TextBox(bva.epy.aBd(), window._labYTb, labYEnabled ??= LabYEnabled)
                .TextBox(bva.epy.aBE(), window._labAngleTb, labAngleEnabled ??= LabAngleEnabled)
                .Slider(bva.epy.aBe(), window._labReachSlider, labReachEnabled ??= LabReachEnabled)
                .Slider(bva.epy.Bxj(), window._labFadeSlider, labFadeEnabled ??= LabFadeEnabled)
                .TextBox(bva.epy.Bxk(), window._labTextTb, labTextEnabled ??= LabTextEnabled)
                .TextBox(bva.epy.aBF(), window._labDepthTb, labDepthEnabled ??= LabDepthEnabled)
                .TextBox(bva.epy.aBf(), window._labSeedTb, labSeedEnabled ??= LabSeedEnabled)
                .Check(bva.epy.Bxr(), window._labInvertCb, labInvertEnabled ??= LabInvertEnabled)
                .TextBox(bva.epy.Bxl(), window._labImageTb, isLab)
                .Combo(bva.epy.Bxm(), window._labMotifGridCb, isMotif, false)
                .Combo(bva.epy.BxO(), window._labMotifCb, isMotif, false)
                .Combo(bva.epy.BxP(), window._labMotifDriveCb, isMotif, false)
                .Combo(bva.epy.BxY(), window._depthStyleCb, null, false)
                .TextBox(bva.epy.Bxz(), window._softDepthTb, isSoftDepth)
                .TextBox(bva.epy.BYB(), window._softRoundTb, isSoftDepth)
                .TextBox(bva.epy.BYC(), window._softGapTb, softGapEnabled ??= SoftGapEnabled)
                .Combo(bva.epy.BYD(), window._softDetailCb, isSoftDepth, false)
                .TextBox(bva.epy.BYE(), window._softFlutesTb, isSoftDepth)
                .TextBox(bva.epy.BYF(), window._softFluteTb, isSoftDepth)
                .TextBox(bva.epy.BYG(), window._softTileTb, isSoftDepth)
                .TextBox(bva.epy.BYh(), window._softJointTb, isSoftDepth)
                .Check(bva.epy.BYr(), window._openAreaToggle, PatternUI.CachedLambdas.AlwaysTrueCache ??= PatternUI.CachedLambdas.Instance.AlwaysTrue)
                .Combo(bva.epy.BYs(), window._openAreaZonesCb, openAreaOn, false)
                .Slider(bva.epy.BYU(), window._openAreaSliders[0], openAreaOn)
                .Slider(bva.epy.BYv(), window._openAreaSliders[1], openAreaOn)
                .Slider(bva.epy.BYX(), window._openAreaSliders[2], openAreaOn)
                .Check(bva.epy.BYy(), window._softEdgesToggle, softEdgesEnabled ??= SoftEdgesEnabled)
                .Slider(bva.epy.BYz(), window._edgeRoundnessSlider, edgeRoundnessEnabled ??= EdgeRoundnessEnabled)
                .Slider(bva.epy.Bya(), window._edgeSoftnessSlider, edgeSoftnessEnabled ??= EdgeSoftnessEnabled)
                .Check(bva.epy.aKB(), window._cageToggle, null)
                .Check(bva.epy.fS(), window._livePreviewToggle, null)
                .Custom(bva.epy.aFH(), GetMaterialName, SetMaterialByName, materialEnabled ??= MaterialEnabled, ListMaterialNames)
                .Check(bva.epy.alG(), window._fadeToggle, null)
                .Combo(bva.epy.BwM(), window._fadeOriginCb, fadeOn, false)
                .Slider(bva.epy.alk(), window._fadeIntensitySlider, fadeOn)
                .TextBox(bva.epy.Bwm(), window._fadeAngleTextbox, fadeAngleEnabled ??= FadeAngleEnabled)
                .Check(bva.epy.BwN(), window._fadeReverseCheckbox, fadeOn)
                .Check(bva.epy.Bwn(), window._randomizeArrangementCheckbox, null)
                .Slider(bva.epy.BwO(), window._randomizeArrangementSlider, arrangementAmountEnabled ??= ArrangementAmountEnabled)
                .Check(bva.epy.aFD(), window._randomizeThicknessCheckbox, solidsOn)
                .Slider(bva.epy.Bwo(), window._randomizeThicknessSlider, thicknessAmountEnabled ??= ThicknessAmountEnabled)
                .PickedElements(pickedHosts ??= PickedHosts)
                .FaceInputs(window.ApplyCompanionFaces, activeHosts ??= ActiveHosts)
                .Context(describeContext ??= DescribeContext)
                .Generate(bva.epy.OF(), generateBlocker ??= GenerateBlocker, generate ??= Generate, isGenerating ??= IsGenerating,
                    statusText ??= StatusText, true, generationKey ??= GenerationKey, onGenerateFailed ??= OnGenerateFailed)
                .OnApplied(refreshPreview ??= RefreshPreview);
        }

        /// <summary>
        /// Returns NX() when the holes checkbox is checked; otherwise it returns Nx(), which
        /// includes the case where the checkbox is null.
        /// </summary>
        internal string GetFillMode()
            => window._createHolesCheckbox?.IsChecked == true ? bva.epy.NX() : bva.epy.Nx();

        /// <summary>
        /// Nx() selects solids and NX() selects voids, compared case-insensitively; any other value
        /// returns false without changing anything. If the matching radio exists and is not checked
        /// yet, only that radio is checked and the method returns. Otherwise both checkboxes are
        /// set directly and the matching change handler is called.
        /// </summary>
        internal bool SetFillMode(string v)
        {
            bool toSolids;
            if (string.Equals(v, bva.epy.Nx(), StringComparison.OrdinalIgnoreCase)) toSolids = true;
            else if (string.Equals(v, bva.epy.NX(), StringComparison.OrdinalIgnoreCase)) toSolids = false;
            else return false;
            // This check runs after parsing, so a valid mode still fails when either checkbox is
            // missing, even if a radio exists.
            if (window._createHolesCheckbox == null || window._createSolidsCheckbox == null) return false;
            System.Windows.Controls.RadioButton target = toSolids ? solidsRadio : voidsRadio;
            if (target != null && target.IsChecked != true)
            {
                target.IsChecked = true;
                return true;
            }
            window._createHolesCheckbox.IsChecked = !toSolids;
            window._createSolidsCheckbox.IsChecked = toSolids;
            if (toSolids) window.CreateSolidsCheckbox_Changed(window, new RoutedEventArgs());
            else window.CreateHolesCheckbox_Changed(window, new RoutedEventArgs());
            return true;
        }

        /// <summary>
        /// Scale and spacing are disabled for Voronoi, where the Voronoi-only keys on the same text
        /// boxes take over.
        /// </summary>
        internal bool ScaleEnabled() => !isVoronoi();
        internal bool SpacingEnabled() => !isVoronoi();
        internal bool LabCellEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabRibEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabVarEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabDriverEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabXEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabYEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabAngleEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabReachEnabled() => PatternUI.IsLabType(currentType());
        /// <summary>
        /// Lab fade uses IsCustomType, while the other lab controls use IsLabType.
        /// </summary>
        internal bool LabFadeEnabled() => PatternUI.IsCustomType(currentType());
        internal bool LabTextEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabDepthEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabSeedEnabled() => PatternUI.IsLabType(currentType());
        internal bool LabInvertEnabled() => PatternUI.IsLabType(currentType());
        /// <summary>
        /// This is an ordinal string equality against Qc(), so soft gap is available for only that
        /// one depth style.
        /// </summary>
        internal bool SoftGapEnabled() => window.CurrentDepthStyle == bva.epy.Qc();
        internal bool SoftEdgesEnabled() => !isLab();
        /// <summary>
        /// Roundness needs a non-lab type and the soft edges toggle checked.
        /// </summary>
        internal bool EdgeRoundnessEnabled() => !isLab() && IsSoftEdgesOn();
        /// <summary>
        /// Softness applies only when soft edges are on and neither solidsOn nor isSoftDepth is active, so it is
        /// a stricter condition than roundness.
        /// </summary>
        internal bool EdgeSoftnessEnabled() => !isLab() && IsSoftEdgesOn() && !solidsOn() && !isSoftDepth();
        internal bool MaterialEnabled() => window._materialBtn != null;

        internal bool FadeAngleEnabled()
        {
            // If nothing is selected or the selection is not a ComboBoxItem, the origin falls back
            // to cD().
            string origin = (window._fadeOriginCb?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                ?? bva.epy.cD();
            // The angle box is enabled only while fadeOn holds and the selected origin is one of the
            // two origins that use an angle.
            return fadeOn() && (origin == bva.epy.nx() || origin == bva.epy.nY());
        }

        internal bool ArrangementAmountEnabled() => window._randomizeArrangementCheckbox?.IsChecked == true;

        /// <summary>
        /// Thickness amount is enabled only when solids are on and randomize thickness is checked.
        /// </summary>
        internal bool ThicknessAmountEnabled() => solidsOn() && window._randomizeThicknessCheckbox?.IsChecked == true;

        /// <summary>
        /// Does not filter null or invalid hosts, unlike ActiveHosts.
        /// </summary>
        internal IEnumerable<Element> PickedHosts() => window.SelectedFaces.Select(f => f.HostElement);

        /// <summary>
        /// Returns an empty sequence when the window has no document or the application's active
        /// document is a different one. Otherwise it returns only hosts that are non-null and still
        /// valid.
        /// </summary>
        internal IEnumerable<Element> ActiveHosts(UIApplication app)
        {
            if (window._doc == null || !window._doc.Equals(app.ActiveUIDocument?.Document))
                return Array.Empty<Element>();
            return window.SelectedFaces.Select(f => f.HostElement).Where(e => e != null && e.IsValidObject);
        }

        /// <summary>
        /// A null status text joins as empty. The material part is added only when the button label
        /// starts with the bfw() prefix.
        /// </summary>
        internal string DescribeContext()
        {
            string mode = window._createHolesCheckbox?.IsChecked == true ? bva.epy.zG() : bva.epy.zf();
            string material = window._materialBtn?.Content?.ToString() ?? bva.epy.cD();
            string context = window._wallStatus?.Text + bva.epy.aIE() + currentType() + bva.epy.bfW() + mode + bva.epy.aD();
            if (material.StartsWith(bva.epy.bfw(), StringComparison.Ordinal))
                context = context + bva.epy.CY() + material + bva.epy.aD();
            return context;
        }

        /// <summary>
        /// A null result allows generation; with no selected faces, the bfX() message blocks it.
        /// </summary>
        internal string GenerateBlocker() => window.SelectedFaces.Count != 0 ? null : bva.epy.bfX();

        internal void Generate() => window.GeneratePatternCore();

        /// <summary>
        /// A disabled generate button counts as a generation in progress; OnGenerateFailed enables
        /// the button again.
        /// </summary>
        internal bool IsGenerating() => window._generateBtn != null && !window._generateBtn.IsEnabled;

        internal string StatusText() => window._wallStatus?.Text;

        /// <summary>
        /// Throws when the window's document is not the active one. For custom types that use
        /// native lines, it also throws unless a line layout exists and its stamp matches the
        /// current snapshot stamp. In that case the stamp and _lineVersion are appended. A null
        /// material id adds nothing.
        /// </summary>
        internal string GenerationKey(UIApplication app)
        {
            if (window._doc == null || !window._doc.Equals(app.ActiveUIDocument?.Document))
                throw new InvalidOperationException(bva.epy.all());
            string lines = bva.epy.cD();
            if (PatternUI.IsCustomType(window.CurrentPatternTypeName()) && window.CustomDef.NativeLines)
            {
                string stamp = window.Snapshot(window._doc, null).Stamp;
                if (window._lineLayout == null || stamp != window._lineStamp)
                    throw new InvalidOperationException(bva.epy.bfx());
                lines = bva.epy.bfY() + stamp + bva.epy.bT() + window._lineVersion.ToString();
            }
            // Sorting the face keys ordinally keeps the key the same whatever order the faces were
            // picked in. A stale face throws from FaceKey, and no key is built.
            IEnumerable<string> faces = window.SelectedFaces
                .Select(faceKey ??= FaceKey)
                .OrderBy(PatternUI.CachedLambdas.IdentityCache ??= PatternUI.CachedLambdas.Instance.Identity, StringComparer.Ordinal);
            return string.Join(bva.epy.aaZ(), faces) + bva.epy.bfy() + window._selectedMaterialId?.ToString() + lines;
        }

        /// <summary>
        /// Builds the key from the host's UniqueId, its VersionGuid and the stable form of the face
        /// reference, so any change to the host element gives a new key. Throws when the host is
        /// null or invalid, or when the reference no longer resolves to a Face.
        /// </summary>
        internal string FaceKey(PatternUI.FaceSelectionItem item)
        {
            Element host = item.HostElement;
            if (host == null || !host.IsValidObject || !(host.GetGeometryObjectFromReference(item.FaceReference) is Face))
                throw new InvalidOperationException(bva.epy.bfZ());
            return host.UniqueId + bva.epy.bT() + host.VersionGuid.ToString() + bva.epy.bT()
                + item.FaceReference.ConvertToStableRepresentation(window._doc);
        }

        /// <summary>
        /// Enables the button again, which clears IsGenerating, and shows the failure message in
        /// the status text.
        /// </summary>
        internal void OnGenerateFailed(string message)
        {
            if (window._generateBtn != null) window._generateBtn.IsEnabled = true;
            if (window._wallStatus != null) window._wallStatus.Text = message;
        }

        internal void RefreshPreview() => window.UpdatePatternPreview(currentType());
    }

    private sealed partial class FillRadios
    {
        public PatternUI window;
        public System.Windows.Controls.RadioButton voidsRadio;
        public System.Windows.Controls.RadioButton solidsRadio;
        public Action<ElementId, string> hoy;

        /// <summary>
        /// Redraws the preview only when the pattern combo's selection is a ComboBoxItem, and uses
        /// its content as the type name.
        /// </summary>
        internal void PreviewOnTextChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (window._patternTypeCb?.SelectedItem is System.Windows.Controls.ComboBoxItem it)
                window.UpdatePatternPreview(it.Content.ToString());
        }

        /// <summary>
        /// Null checkboxes are skipped, but the holes handler is still called, and it receives the
        /// original sender.
        /// </summary>
        internal void VoidsChecked(object s, RoutedEventArgs e)
        {
            if (window._createHolesCheckbox != null) window._createHolesCheckbox.IsChecked = true;
            if (window._createSolidsCheckbox != null) window._createSolidsCheckbox.IsChecked = false;
            window.CreateHolesCheckbox_Changed(s, new RoutedEventArgs());
        }

        /// <summary>
        /// Mirrors VoidsChecked: holes off, solids on, then the solids handler.
        /// </summary>
        internal void SolidsChecked(object s, RoutedEventArgs e)
        {
            if (window._createHolesCheckbox != null) window._createHolesCheckbox.IsChecked = false;
            if (window._createSolidsCheckbox != null) window._createSolidsCheckbox.IsChecked = true;
            window.CreateSolidsCheckbox_Changed(s, new RoutedEventArgs());
        }
    }
}
