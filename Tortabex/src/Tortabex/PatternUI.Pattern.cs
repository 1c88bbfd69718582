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
        var c = new cgr { hlo = this, voidsRadio = _fillRadios?.voidsRadio, solidsRadio = _fillRadios?.solidsRadio };
        c.hmz = CurrentPatternTypeName;
        c.hna = () => c.hmz() == Voronoi;
        c.hnb = IsFadeOn;
        c.hnc = () => _createSolidsCheckbox?.IsChecked == true;
        c.hne = () => IsLabType(c.hmz());
        c.hnf = () => c.hmz() == PatternLab.PatternLabCatalog.Motif;
        c.hng = () => PatternLab.DepthStyles.IsSoft(CurrentDepthStyle);
        c.hnh = IsOpenAreaOn;
        Pet.ToolSettings.PixyToolSettings.Attach(this, Pet.ToolSettings.PatternToolSettings.Schema.ToolId, c.hnm);
    }

    private cgt _fillRadios;

    private sealed class cev
    {
        public static readonly cev hcm = new cev();
        public static Func<bool> hcq;
        public static Func<string, string> hcu;

        internal bool heh() => true;
        internal string hel(string key) => key;
    }

    private sealed partial class cgr
    {
        public PatternUI hlo;
        public System.Windows.Controls.RadioButton voidsRadio;
        public System.Windows.Controls.RadioButton solidsRadio;
        public Func<string> hmz;
        public Func<bool> hna, hnb, hnc, hne, hnf, hng, hnh;
        public Func<string> hlp, hmq, hmr, hmu;
        public Func<string, bool> hlq;
        public Func<bool> hlr, hls, hlt, hlu, hlv, hlw, hlx, hly, hlz, hma, hmb, hmc, hmd, hme, hmf, hmg, hmh, hmi, hmj, hmk, hml, hmm, hmn, hmt;
        public Func<IEnumerable<Element>> hmo;
        public Func<UIApplication, IEnumerable<Element>> hmp;
        public Action hms, hmy;
        public Func<PatternUI.FaceSelectionItem, string> hmv;
        public Func<UIApplication, string> hmw;
        public Action<string> hmx;

        internal bool IsSoftEdgesOn() => hlo._softEdgesToggle?.IsChecked == true;

        internal string GetMaterialName()
        {
            // An unset or invalid id maps to the "none" name, so callers never see an empty
            // material name.
            if (hlo._selectedMaterialId == null || hlo._selectedMaterialId == ElementId.InvalidElementId)
                return bva.epy.adn();
            foreach (var m in hlo._petMaterials)
                if (m.Item2.Equals(hlo._selectedMaterialId))
                    return m.Item1;
            // If the id is not among the known materials, the name is read back from the button
            // label, but only when the label carries the prefix that SetMaterialByName writes. Any
            // other label is reported as "none".
            string label = hlo._materialBtn?.Content?.ToString() ?? bva.epy.cD();
            if (!label.StartsWith(bva.epy.ado(), StringComparison.Ordinal))
                return bva.epy.adn();
            return label.Substring(bva.epy.ado().Length);
        }

        internal bool SetMaterialByName(string value)
        {
            if (hlo._materialBtn == null) return false;
            // The "none" name is matched case-insensitively, like the material names below. It
            // clears the id and restores the default button label.
            if (string.Equals(value, bva.epy.adn(), StringComparison.OrdinalIgnoreCase))
            {
                hlo._selectedMaterialId = ElementId.InvalidElementId;
                hlo._materialBtn.Content = bva.epy.HT();
                return true;
            }
            // Lookup is case-insensitive and the first match wins. If two materials differ only by
            // case, the later one cannot be chosen by name.
            foreach (var m in hlo._petMaterials)
                if (string.Equals(m.Item1, value, StringComparison.OrdinalIgnoreCase))
                {
                    hlo._selectedMaterialId = m.Item2;
                    hlo._materialBtn.Content = bva.epy.ado() + m.Item1;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// "none" is always listed first. Distinct uses the same case-insensitive comparer as
        /// SetMaterialByName, so every listed name selects exactly one entry.
        /// </summary>
        internal IReadOnlyList<string> ListMaterialNames()
            => new[] { bva.epy.adn() }
                .Concat(hlo._petMaterials.Select(m => m.Item1))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        internal void hnm(Pet.ToolSettings.ToolBinder b)
        {
            // Each predicate is cached with ??=, so binding again reuses the same delegate
            // instances instead of allocating new ones.
            b.Combo(bva.epy.pf(), hlo._patternTypeCb, null, false)
                .Custom(bva.epy.pG(), hlp ??= GetFillMode, hlq ??= SetFillMode, null, null)
                .TextBox(bva.epy.tL(), hlo._scaleTextbox, hlr ??= ScaleEnabled)
                .TextBox(bva.epy.aaX(), hlo._scaleTextbox, hna)
                .TextBox(bva.epy.aaW(), hlo._spacingTextbox, hls ??= SpacingEnabled)
                .TextBox(bva.epy.aaw(), hlo._spacingTextbox, hna)
                .TextBox(bva.epy.aFc(), hlo._thicknessTextbox, null)
                .TextBox(bva.epy.aax(), hlo._labCellTb, hlt ??= LabCellEnabled)
                .TextBox(bva.epy.aBc(), hlo._labRibTb, hlu ??= LabRibEnabled)
                .Slider(bva.epy.aaY(), hlo._labVarSlider, hlv ??= LabVarEnabled)
                .Combo(bva.epy.aaP(), hlo._labDriverCb, hlw ??= LabDriverEnabled, false)
                .TextBox(bva.epy.aBD(), hlo._labXTb, hlx ??= LabXEnabled)
                .TextBox(bva.epy.aBd(), hlo._labYTb, hly ??= LabYEnabled)
                .TextBox(bva.epy.aBE(), hlo._labAngleTb, hlz ??= LabAngleEnabled)
                .Slider(bva.epy.aBe(), hlo._labReachSlider, hma ??= LabReachEnabled)
                .Slider(bva.epy.Bxj(), hlo._labFadeSlider, hmb ??= LabFadeEnabled)
                .TextBox(bva.epy.Bxk(), hlo._labTextTb, hmc ??= LabTextEnabled)
                .TextBox(bva.epy.aBF(), hlo._labDepthTb, hmd ??= LabDepthEnabled)
                .TextBox(bva.epy.aBf(), hlo._labSeedTb, hme ??= LabSeedEnabled)
                .Check(bva.epy.Bxr(), hlo._labInvertCb, hmf ??= LabInvertEnabled)
                .TextBox(bva.epy.Bxl(), hlo._labImageTb, hne)
                .Combo(bva.epy.Bxm(), hlo._labMotifGridCb, hnf, false)
                .Combo(bva.epy.BxO(), hlo._labMotifCb, hnf, false)
                .Combo(bva.epy.BxP(), hlo._labMotifDriveCb, hnf, false)
                .Combo(bva.epy.BxY(), hlo._depthStyleCb, null, false)
                .TextBox(bva.epy.Bxz(), hlo._softDepthTb, hng)
                .TextBox(bva.epy.BYB(), hlo._softRoundTb, hng)
                .TextBox(bva.epy.BYC(), hlo._softGapTb, hmg ??= SoftGapEnabled)
                .Combo(bva.epy.BYD(), hlo._softDetailCb, hng, false)
                .TextBox(bva.epy.BYE(), hlo._softFlutesTb, hng)
                .TextBox(bva.epy.BYF(), hlo._softFluteTb, hng)
                .TextBox(bva.epy.BYG(), hlo._softTileTb, hng)
                .TextBox(bva.epy.BYh(), hlo._softJointTb, hng)
                .Check(bva.epy.BYr(), hlo._openAreaToggle, PatternUI.cev.hcq ??= PatternUI.cev.hcm.heh)
                .Combo(bva.epy.BYs(), hlo._openAreaZonesCb, hnh, false)
                .Slider(bva.epy.BYU(), hlo._openAreaSliders[0], hnh)
                .Slider(bva.epy.BYv(), hlo._openAreaSliders[1], hnh)
                .Slider(bva.epy.BYX(), hlo._openAreaSliders[2], hnh)
                .Check(bva.epy.BYy(), hlo._softEdgesToggle, hmh ??= SoftEdgesEnabled)
                .Slider(bva.epy.BYz(), hlo._edgeRoundnessSlider, hmi ??= EdgeRoundnessEnabled)
                .Slider(bva.epy.Bya(), hlo._edgeSoftnessSlider, hmj ??= EdgeSoftnessEnabled)
                .Check(bva.epy.aKB(), hlo._cageToggle, null)
                .Check(bva.epy.fS(), hlo._livePreviewToggle, null)
                .Custom(bva.epy.aFH(), GetMaterialName, SetMaterialByName, hmk ??= MaterialEnabled, ListMaterialNames)
                .Check(bva.epy.alG(), hlo._fadeToggle, null)
                .Combo(bva.epy.BwM(), hlo._fadeOriginCb, hnb, false)
                .Slider(bva.epy.alk(), hlo._fadeIntensitySlider, hnb)
                .TextBox(bva.epy.Bwm(), hlo._fadeAngleTextbox, hml ??= FadeAngleEnabled)
                .Check(bva.epy.BwN(), hlo._fadeReverseCheckbox, hnb)
                .Check(bva.epy.Bwn(), hlo._randomizeArrangementCheckbox, null)
                .Slider(bva.epy.BwO(), hlo._randomizeArrangementSlider, hmm ??= ArrangementAmountEnabled)
                .Check(bva.epy.aFD(), hlo._randomizeThicknessCheckbox, hnc)
                .Slider(bva.epy.Bwo(), hlo._randomizeThicknessSlider, hmn ??= ThicknessAmountEnabled)
                .PickedElements(hmo ??= PickedHosts)
                .FaceInputs(hlo.ApplyCompanionFaces, hmp ??= ActiveHosts)
                .Context(hmq ??= DescribeContext)
                .Generate(bva.epy.OF(), hmr ??= GenerateBlocker, hms ??= Generate, hmt ??= IsGenerating,
                    hmu ??= StatusText, true, hmw ??= GenerationKey, hmx ??= OnGenerateFailed)
                .OnApplied(hmy ??= RefreshPreview);
        }

        internal string GetFillMode()
            => hlo._createHolesCheckbox?.IsChecked == true ? bva.epy.NX() : bva.epy.Nx();

        internal bool SetFillMode(string v)
        {
            bool toSolids;
            if (string.Equals(v, bva.epy.Nx(), StringComparison.OrdinalIgnoreCase)) toSolids = true;
            else if (string.Equals(v, bva.epy.NX(), StringComparison.OrdinalIgnoreCase)) toSolids = false;
            else return false;
            // A recognised value still fails when either checkbox is missing, so the caller is
            // never told the mode was applied when it was not.
            if (hlo._createHolesCheckbox == null || hlo._createSolidsCheckbox == null) return false;
            // If the matching radio button exists and is not yet checked, checking it is the whole
            // change and this returns early. The direct writes below run only when the radio is
            // absent or already checked.
            System.Windows.Controls.RadioButton target = toSolids ? solidsRadio : voidsRadio;
            if (target != null && target.IsChecked != true)
            {
                target.IsChecked = true;
                return true;
            }
            // Both checkboxes are written together so they never both read true. The matching
            // change handler is then called by hand, because setting IsChecked here does not by
            // itself update the state that depends on the fill mode.
            hlo._createHolesCheckbox.IsChecked = !toSolids;
            hlo._createSolidsCheckbox.IsChecked = toSolids;
            if (toSolids) hlo.CreateSolidsCheckbox_Changed(hlo, new RoutedEventArgs());
            else hlo.CreateHolesCheckbox_Changed(hlo, new RoutedEventArgs());
            return true;
        }

        internal bool ScaleEnabled() => !hna();
        internal bool SpacingEnabled() => !hna();
        internal bool LabCellEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabRibEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabVarEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabDriverEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabXEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabYEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabAngleEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabReachEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabFadeEnabled() => PatternUI.IsCustomType(hmz());
        internal bool LabTextEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabDepthEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabSeedEnabled() => PatternUI.IsLabType(hmz());
        internal bool LabInvertEnabled() => PatternUI.IsLabType(hmz());
        internal bool SoftGapEnabled() => hlo.CurrentDepthStyle == bva.epy.Qc();
        internal bool SoftEdgesEnabled() => !hne();
        internal bool EdgeRoundnessEnabled() => !hne() && IsSoftEdgesOn();
        /// <summary>
        /// Softness applies only when soft edges are on and neither hnc nor hng is active, so it is
        /// a stricter condition than roundness.
        /// </summary>
        internal bool EdgeSoftnessEnabled() => !hne() && IsSoftEdgesOn() && !hnc() && !hng();
        internal bool MaterialEnabled() => hlo._materialBtn != null;

        internal bool FadeAngleEnabled()
        {
            string origin = (hlo._fadeOriginCb?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                ?? bva.epy.cD();
            // The angle box is enabled only while hnb holds and the selected origin is one of the
            // two origins that use an angle.
            return hnb() && (origin == bva.epy.nx() || origin == bva.epy.nY());
        }

        internal bool ArrangementAmountEnabled() => hlo._randomizeArrangementCheckbox?.IsChecked == true;

        internal bool ThicknessAmountEnabled() => hnc() && hlo._randomizeThicknessCheckbox?.IsChecked == true;

        internal IEnumerable<Element> PickedHosts() => hlo.SelectedFaces.Select(f => f.HostElement);

        internal IEnumerable<Element> ActiveHosts(UIApplication app)
        {
            // A document other than the panel's own yields no hosts. Hosts that were deleted or
            // are null are dropped, so callers only get live elements.
            if (hlo._doc == null || !hlo._doc.Equals(app.ActiveUIDocument?.Document))
                return Array.Empty<Element>();
            return hlo.SelectedFaces.Select(f => f.HostElement).Where(e => e != null && e.IsValidObject);
        }

        internal string DescribeContext()
        {
            string mode = hlo._createHolesCheckbox?.IsChecked == true ? bva.epy.zG() : bva.epy.zf();
            string material = hlo._materialBtn?.Content?.ToString() ?? bva.epy.cD();
            string context = hlo._wallStatus?.Text + bva.epy.aIE() + hmz() + bva.epy.bfW() + mode + bva.epy.aD();
            // The material is appended only when its label starts with the expected prefix, so a
            // placeholder label is left out of the context.
            if (material.StartsWith(bva.epy.bfw(), StringComparison.Ordinal))
                context = context + bva.epy.CY() + material + bva.epy.aD();
            return context;
        }

        /// <summary>
        /// Null means generation may proceed. A message is returned only when no faces are
        /// selected.
        /// </summary>
        internal string GenerateBlocker() => hlo.SelectedFaces.Count != 0 ? null : bva.epy.bfX();

        internal void Generate() => hlo.GeneratePatternCore();

        /// <summary>
        /// Generating is inferred from the generate button being disabled. A missing button always
        /// reads as idle.
        /// </summary>
        internal bool IsGenerating() => hlo._generateBtn != null && !hlo._generateBtn.IsEnabled;

        internal string StatusText() => hlo._wallStatus?.Text;

        internal string GenerationKey(UIApplication app)
        {
            // A key is only produced for the document this panel was built on. A different active
            // document throws instead of returning a key for the wrong model.
            if (hlo._doc == null || !hlo._doc.Equals(app.ActiveUIDocument?.Document))
                throw new InvalidOperationException(bva.epy.all());
            string lines = bva.epy.cD();
            // Custom types that use native lines also depend on the cached line layout. If that
            // layout is missing, or its stamp differs from a fresh snapshot, the key cannot
            // describe what would be generated, so this throws.
            if (PatternUI.IsCustomType(hlo.CurrentPatternTypeName()) && hlo.CustomDef.NativeLines)
            {
                string stamp = hlo.Snapshot(hlo._doc, null).Stamp;
                if (hlo._lineLayout == null || stamp != hlo._lineStamp)
                    throw new InvalidOperationException(bva.epy.bfx());
                // The stamp and the layout version are both in the key, so rebuilding the layout
                // for an unchanged snapshot still changes the key.
                lines = bva.epy.bfY() + stamp + bva.epy.bT() + hlo._lineVersion.ToString();
            }
            // Faces are sorted ordinally, so picking the same faces in another order gives the
            // same key.
            IEnumerable<string> faces = hlo.SelectedFaces
                .Select(hmv ??= FaceKey)
                .OrderBy(PatternUI.cev.hcu ??= PatternUI.cev.hcm.hel, StringComparer.Ordinal);
            return string.Join(bva.epy.aaZ(), faces) + bva.epy.bfy() + hlo._selectedMaterialId?.ToString() + lines;
        }

        internal string FaceKey(PatternUI.FaceSelectionItem item)
        {
            Element host = item.HostElement;
            // A face key is only built for a host that still exists and whose reference still
            // resolves to a Face. A deleted host or a stale reference throws rather than yielding
            // a key that could match a different face.
            if (host == null || !host.IsValidObject || !(host.GetGeometryObjectFromReference(item.FaceReference) is Face))
                throw new InvalidOperationException(bva.epy.bfZ());
            // The key joins UniqueId, VersionGuid and the stable reference. Editing the host
            // changes VersionGuid, so a key made before the edit no longer matches one made after
            // it.
            return host.UniqueId + bva.epy.bT() + host.VersionGuid.ToString() + bva.epy.bT()
                + item.FaceReference.ConvertToStableRepresentation(hlo._doc);
        }

        internal void OnGenerateFailed(string message)
        {
            // Re-enabling the button also makes IsGenerating report false again, so a failed run
            // does not leave the panel looking busy.
            if (hlo._generateBtn != null) hlo._generateBtn.IsEnabled = true;
            if (hlo._wallStatus != null) hlo._wallStatus.Text = message;
        }

        internal void RefreshPreview() => hlo.UpdatePatternPreview(hmz());
    }

    private sealed partial class cgt
    {
        public PatternUI hox;
        public System.Windows.Controls.RadioButton voidsRadio;
        public System.Windows.Controls.RadioButton solidsRadio;
        public Action<ElementId, string> hoy;

        internal void hoz(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (hox._patternTypeCb?.SelectedItem is System.Windows.Controls.ComboBoxItem it)
                hox.UpdatePatternPreview(it.Content.ToString());
        }

        internal void hpa(object s, RoutedEventArgs e)
        {
            // Both checkboxes are set before the change handler runs, so the handler always sees
            // holes on and solids off.
            if (hox._createHolesCheckbox != null) hox._createHolesCheckbox.IsChecked = true;
            if (hox._createSolidsCheckbox != null) hox._createSolidsCheckbox.IsChecked = false;
            hox.CreateHolesCheckbox_Changed(s, new RoutedEventArgs());
        }

        internal void hpb(object s, RoutedEventArgs e)
        {
            // This mirrors the voids handler, with solids on and holes off before the handler
            // runs.
            if (hox._createHolesCheckbox != null) hox._createHolesCheckbox.IsChecked = false;
            if (hox._createSolidsCheckbox != null) hox._createSolidsCheckbox.IsChecked = true;
            hox.CreateSolidsCheckbox_Changed(s, new RoutedEventArgs());
        }
    }
}
