using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex
{
    /// <summary>
    /// Pixy's own façade-material presets — a curated cladding & glazing library. Each preset is a
    /// plain material stamped with its recipe colour / transparency / shininess / smoothness and
    /// material class; no custom Asset is attached. Install only creates the materials (nothing is
    /// assigned until a tool runs), and never overwrites an existing material with the same name.
    /// </summary>
    internal static class PixyMaterialLibrary
    {
        /// <summary>The picker's install-and-continue row text.</summary>
        public const string AddLabel = "＋ Add Pixy façade materials";

        /// <summary>One preset — colour (sRGB), transparency, shininess, smoothness.</summary>
        private sealed class Spec
        {
            public string Name;
            public string Class;
            public byte R, G, B;
            public int Transparency;        // 0–100
            public int Shininess;           // 0–128
            public int Smoothness;          // 0–100
        }

        /// <summary>
        /// Order matters: after an install the picker is re-opened on the first entry by name, so
        /// Library[0] should stay a preset that Install creates.
        /// </summary>
        private static readonly Spec[] Library =
        {
            // Metals.
            new Spec { Name="Polished Steel",     Class=PixyEnv.cleY, R=200, G=202, B=205, Shininess=70, Smoothness=60 },
            new Spec { Name="Brushed Aluminum",   Class=PixyEnv.cleY, R=205, G=188, B=150, Shininess=70, Smoothness=60 },
            new Spec { Name="Dark Bronze",        Class=PixyEnv.cleY, R=122, G=92,  B=62,  Shininess=64, Smoothness=55 },
            new Spec { Name="Graphite Metal",     Class=PixyEnv.cleY, R=42,  G=42,  B=45,  Shininess=64, Smoothness=55 },
            new Spec { Name="Copper",             Class=PixyEnv.cleY, R=140, G=72,  B=42,  Shininess=10, Smoothness=20 },
            new Spec { Name="Titanium",           Class=PixyEnv.cleY, R=190, G=195, B=200, Shininess=90, Smoothness=75 },
            new Spec { Name="Patina Copper",      Class=PixyEnv.cleY, R=92,  G=150, B=130, Shininess=30, Smoothness=35 },
            new Spec { Name="Champagne Metal",    Class=PixyEnv.cleY, R=190, G=152, B=72,  Shininess=72, Smoothness=60 },
            // Cladding, stone and masonry.
            new Spec { Name="White Cladding",     Class=PixyEnv.cleW, R=235, G=233, B=228, Shininess=8,  Smoothness=30 },
            new Spec { Name="Beige Stone",        Class=PixyEnv.cleZ, R=215, G=200, B=175, Shininess=12, Smoothness=35 },
            new Spec { Name="Limestone",          Class=PixyEnv.cleZ, R=225, G=215, B=195, Shininess=10, Smoothness=30 },
            new Spec { Name="Charcoal Composite", Class=PixyEnv.cleZ, R=36,  G=36,  B=40,  Shininess=80, Smoothness=80 },
            new Spec { Name="Terracotta",         Class=PixyEnv.claa, R=190, G=102, B=72,  Shininess=12, Smoothness=30 },
            new Spec { Name="Red Brick",          Class=PixyEnv.clab, R=170, G=112, B=72,  Shininess=14, Smoothness=35 },
            // Glazing — coloured / frosted glass.
            new Spec { Name="Blue Glass",         Class=PixyEnv.clbb, R=230, G=235, B=240, Transparency=40, Shininess=60, Smoothness=70 },
            new Spec { Name="Frosted Glass",      Class=PixyEnv.clbc, R=245, G=245, B=240, Transparency=25, Shininess=20, Smoothness=40 },
            new Spec { Name="Low-E Glass",        Class=PixyEnv.clbd, R=25,  G=35,  B=58,  Transparency=10, Shininess=110, Smoothness=95 },
            new Spec { Name="Green Glass",        Class=PixyEnv.clbd, R=110, G=140, B=150, Transparency=60, Shininess=110, Smoothness=95 }
        };

        /// <summary>The preset names, for headless tooling / tests.</summary>
        public static IEnumerable<string> Names => Library.Select(s => s.Name);

        /// <summary>Opens the palette (highlighting the current material, offering the install row
        /// when the library isn't installed) so the designer picks a material — or just installs
        /// the library. Shared by both wizards.</summary>
        public static void Pick(Window owner, Document doc, ElementId initial, Action<ElementId, string> chosen)
        {
            // The third argument is passed as true for every call made from here.
            var dlg = new MaterialSelectionDialog(doc, initial, true);
            // Paged host: the install-and-continue row re-enters Pick once the library is in place.
            var host = PixyPageHost.Of(owner);
            if (host != null)
            {
                // In a paged host the dialog does not block, so the result is handled in Closed
                // instead of after ShowDialog.
                dlg.Paged = true;
                dlg.Closed += (s, e) =>
                {
                    // A confirmed pick wins over the install request; only a non-confirmed close
                    // with the install row chosen triggers the install.
                    if (dlg.PageResult) chosen(dlg.SelectedMaterialId, dlg.SelectedMaterialName);
                    else if (dlg.AddLibraryRequested) InstallThenPick(owner, doc, initial, chosen);
                };
                host.ShowWindow(dlg, PixyEnv.chC, true, PixyPageFit.None); return;
            }
            // Modal path: a confirmed pick ends here, a plain cancel without the install request
            // does nothing.
            if (dlg.ShowDialog() == true) { chosen(dlg.SelectedMaterialId, dlg.SelectedMaterialName); return; }
            if (!dlg.AddLibraryRequested) return;
            InstallThenPick(owner, doc, initial, chosen);
        }

        /// <summary>Installs the Pixy library via Revit (Revit-context op, then back on the UI
        /// thread), then re-opens the picker with the first preset highlighted.</summary>
        private static void InstallThenPick(Window owner, Document doc, ElementId initial, Action<ElementId, string> chosen)
        {
            // The lambda runs later in the Revit context; a false return means it was not queued,
            // so the warning shows and the picker is not re-opened.
            if (!ToolManager.RunInRevitContext(_ =>
            {
                string problem = null;
                // Install exceptions are caught here so they can be reported on the UI thread
                // instead of escaping the Revit callback.
                try { Install(doc); }
                catch (Exception ex) { problem = ex.Message; }
                // The dialog work is marshalled back to the UI thread because the install ran in
                // the Revit context.
                ModelessToolHost.OnUi(owner, () =>
                {
                    if (problem != null)
                    {
                        ModernMessageBox.Show(PixyUx.cLG + problem, PixyEnv.chC,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Looks the first preset up by exact name; when it is absent the picker falls
                    // back to the original selection.
                    var first = new FilteredElementCollector(doc).OfClass(typeof(Material))
                        .FirstOrDefault(m => m.Name == Library[0].Name);
                    Pick(owner, doc, first?.Id ?? initial, chosen);
                });
            }))
                ModernMessageBox.Show(PixyEnv.cLn, PixyEnv.chC, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>Creates any library material not already present. Returns how many were created.
        /// Each is a plain material stamped with the recipe colour / transparency /
        /// shininess / smoothness; skips names that already exist document-wide so a designer's own
        /// material is never overwritten.</summary>
        public static int Install(Document doc)
        {
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Material)).Select(m => m.Name),
                StringComparer.OrdinalIgnoreCase);
            // Names are matched case-insensitively, so a model holding "limestone" skips the
            // "Limestone" preset rather than creating a near-duplicate.
            var toAdd = Library.Where(s => !existing.Contains(s.Name)).ToList();
            // Nothing missing means no transaction is opened at all, and callers see 0.
            if (toAdd.Count == 0) return 0;

            // All missing presets go in one transaction, so a throw part-way leaves none of them
            // committed and the error message reaches InstallThenPick.
            using (var tx = new Transaction(doc, PixyEnv.cLW))
            {
                tx.Start();
                foreach (var spec in toAdd)
                {
                    var id  = Material.Create(doc, spec.Name);
                    var mat = doc.GetElement(id) as Material;
                    // A create that yields no Material is skipped but still counted, so the return
                    // value is the number attempted, not the number stamped.
                    if (mat == null) continue;
                    mat.Color        = new Color(spec.R, spec.G, spec.B);
                    // Clamped to the API ranges noted on Spec: transparency and smoothness 0–100,
                    // shininess 0–128.
                    mat.Transparency = Math.Max(0, Math.Min(100, spec.Transparency));
                    mat.Shininess    = Math.Max(0, Math.Min(128, spec.Shininess));
                    mat.Smoothness   = Math.Max(0, Math.Min(100, spec.Smoothness));
                    // Material class per preset; best effort.
                    try { mat.MaterialClass = spec.Class; } catch { }
                    // Shade with the document-model colour above, not the render appearance.
                    try { mat.UseRenderAppearanceForShading = false; } catch { }
                }
                tx.Commit();
            }
            // Counts presets that were missing at the start, e.g. 18 presets with 3 already
            // present returns 15.
            return toAdd.Count;
        }
    }
}
