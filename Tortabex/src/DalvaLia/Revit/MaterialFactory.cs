using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using DalvaLia.Meshing;

namespace DalvaLia.Revit
{
    /// <summary>
    /// Turns the exporter's colours into Revit materials, reused by name.
    ///
    /// Materials are named from the colour, and an existing material with the
    /// same name is reused, so repeated runs do not bury the model in
    /// duplicates.
    ///
    /// <see cref="Material.Create"/> needs a live document inside an open
    /// transaction.
    ///
    /// The name carries the <see cref="DefaultPrefix"/> prefix (or the one
    /// passed in). Materials are document data and stay in the Project Browser,
    /// so the prefix lets the user see at a glance what is ours when they
    /// clean up.
    /// </summary>
    public sealed class MaterialFactory
    {
        /// <summary>The material-name prefix.</summary>
        public const string DefaultPrefix = "Pixy";

        private readonly Document _doc;
        private readonly string _prefix;
        //
        // Revit requires an appearance asset on every material and creates none
        // by default, so without this the whole model renders white. The
        // template is borrowed from a stock material and re-pointed at our
        // colour, which keeps whatever shading model the project renders with.
        private Asset _template;
        private bool _templateResolved;
        public int CreatedMaterials { get; private set; }
        public int ReusedMaterials { get; private set; }
        public int AppearanceAssetsCreated { get; private set; }
        public int AppearanceFailures { get; private set; }

        /// <summary>Indexes what already exists once, so each colour lookup is
        /// not a collector sweep.</summary>
        private readonly Dictionary<string, ElementId> _byName
            = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The key packs red, green, blue and transparency into one int, as built in GetOrCreate.
        /// </summary>
        private readonly Dictionary<int, ElementId> _byColor = new Dictionary<int, ElementId>();

        public MaterialFactory(Document doc, string prefix = DefaultPrefix)
        {
            _doc = doc;
            _prefix = string.IsNullOrWhiteSpace(prefix) ? DefaultPrefix : prefix;

            foreach (var existing in new FilteredElementCollector(doc)
                                     .OfClass(typeof(Material)).Cast<Material>())
            {
                // A material whose name cannot be read is skipped. Duplicate names do not throw,
                // because the indexer keeps the last one seen.
                try { _byName[existing.Name] = existing.Id; } catch (Exception) { }
            }
        }

        /// <summary>
        /// Material for a colour, creating it on first use.
        /// Alpha is the exporter's 0–1 coverage, not Revit's 0–100 transparency.
        /// </summary>
        public ElementId GetOrCreate(Rgb? color, double alpha = 1.0)
        {
            // No colour means no material. The caller gets InvalidElementId, not an exception.
            if (color == null) return ElementId.InvalidElementId;

            Rgb c = color.Value;
            byte r = ToByte(c.R), g = ToByte(c.G), b = ToByte(c.B);
            // Alpha 0.25 gives transparency 75. Alpha outside 0–1 is clamped, so 1.5 gives 0.
            int transparency = Clamp((int)Math.Round((1.0 - alpha) * 100.0), 0, 100);

            // Transparency fits in the low byte because it never exceeds 100. (255, 128, 0) at 50
            // gives 0xFF800032. A red of 128 or more makes the key negative, and the key is still
            // unique.
            int key = (r << 24) | (g << 16) | (b << 8) | transparency;
            if (_byColor.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // Two colours that round to the same bytes and transparency share one material.
            string name = BuildName(r, g, b, transparency);

            // Names compare case-insensitively, so a material from an earlier run is picked up by
            // name. ReusedMaterials counts only this first name hit per colour, because later
            // requests are answered from _byColor.
            if (_byName.TryGetValue(name, out var existing))
            {
                ReusedMaterials++;
                _byColor[key] = existing;
                return existing;
            }

            // A failed create returns InvalidElementId and is cached like a success, so this
            // factory does not retry that colour.
            ElementId id = Create(name, r, g, b, transparency);
            _byName[name] = id;
            _byColor[key] = id;
            return id;
        }

        private string BuildName(byte red, byte green, byte blue, int transparency)
        {
            // The name is the prefix plus the hex colour, with -T and the transparency only when
            // not opaque. (255, 128, 0) at 50 gives prefix-FF8000-T50.
            string name = _prefix + "-" + $"{red:X2}{green:X2}{blue:X2}";
            if (transparency > 0) name += "-T" + transparency;
            return Sanitise(name);
        }

        private ElementId Create(string name, byte red, byte green, byte blue, int transparency)
        {
            ElementId id;
            Material material;

            try
            {
                id = Material.Create(_doc, name);
                material = _doc.GetElement(id) as Material;
                if (material == null) return ElementId.InvalidElementId;
            }
            catch (Exception)
            {
                // An invalid name, or one that raced an existing material.
                return ElementId.InvalidElementId;
            }

            var color = new Color(red, green, blue);
            try
            {
                material.Color = color;
                material.Transparency = transparency;

                // Shaded views use the material colour rather than the
                // render appearance.
                material.UseRenderAppearanceForShading = false;
            }
            catch (Exception)
            {
                // Colour is cosmetic; the export still has to complete.
            }

            // This is counted even if setting the colour failed above, since the material exists
            // either way.
            CreatedMaterials++;
            TryAttachAppearance(material, name, color, transparency);
            return id;
        }

        /// <summary>
        /// Give the material a rendering appearance of its own.
        ///
        /// Revit does not create one for a new material, and a material with
        /// no appearance asset renders as plain white no matter what its
        /// colour is set to.
        ///
        /// The asset is never built from scratch: a stock asset is copied and
        /// only its colour is pointed at ours, which leaves the shading model
        /// as Revit ships it.
        ///
        /// Every step is allowed to fail: the material is already coloured and
        /// the export still has to finish, so a failure only costs the
        /// appearance and is counted.
        /// </summary>
        private void TryAttachAppearance(Material material, string name, Color color, int transparency)
        {
            try
            {
                Asset template = ResolveTemplate();
                if (template == null)
                {
                    AppearanceFailures++;
                    return;
                }

                var assetElement = AppearanceAssetElement.Create(
                    _doc, UniqueAssetName(name), template);

                // The asset is attached before the edit. If the edit scope then fails, the
                // material keeps the unedited copy and the attempt still counts as a failure.
                material.AppearanceAssetId = assetElement.Id;

                // The copy keeps the stock diffuse texture. With the texture
                // still hooked up it wins over the colour, so it is unhooked
                // before the colour is written.
                using (var scope = new AppearanceAssetEditScope(_doc))
                {
                    Asset editable = scope.Start(assetElement.Id);
                    var diffuse = editable.FindByName(Generic.GenericDiffuse)
                                  as AssetPropertyDoubleArray4d;

                    if (diffuse != null)
                    {
                        try
                        {
                            if (diffuse.GetSingleConnectedAsset() != null)
                            {
                                diffuse.RemoveConnectedAsset();
                            }
                        }
                        catch (Exception)
                        {
                            // Nothing was connected, or the asset is not an
                            // appearance that carries textures.
                        }

                        diffuse.SetValueAsColor(color);
                    }

                    if (transparency > 0)
                    {
                        var alpha = editable.FindByName(Generic.GenericTransparency)
                                    as AssetPropertyDouble;
                        if (alpha != null) alpha.Value = transparency / 100.0;
                    }

                    // A little gloss, so the viewer's lighting moves across a
                    // surface the way it should while the user turns the model.
                    var gloss = editable.FindByName(Generic.GenericGlossiness)
                                as AssetPropertyDouble;
                    if (gloss != null) gloss.Value = 0.2;

                    scope.Commit(false);
                }

                AppearanceAssetsCreated++;
            }
            catch (Exception)
            {
                AppearanceFailures++;
            }
        }

        /// <summary>
        /// A stock appearance asset, looked up once per factory.
        /// </summary>
        private Asset ResolveTemplate()
        {
            if (_templateResolved) return _template;
            // The flag is set before searching, so a missing template is remembered too. Later
            // materials skip the lookup and count as failures at once.
            _templateResolved = true;

            // The application's appearance library first.
            try
            {
                IList<Asset> stock = _doc.Application.GetAssets(AssetType.Appearance);
                if (stock != null)
                {
                    _template = stock.FirstOrDefault(IsGeneric);
                    if (_template != null) return _template;
                }
            }
            catch (Exception)
            {
            }

            // Otherwise borrow one from an appearance already in the project.
            try
            {
                foreach (AppearanceAssetElement element in new FilteredElementCollector(_doc)
                                                           .OfClass(typeof(AppearanceAssetElement))
                                                           .Cast<AppearanceAssetElement>())
                {
                    Asset candidate = element.GetRenderingAsset();
                    if (IsGeneric(candidate))
                    {
                        _template = candidate;
                        return _template;
                    }
                }
            }
            catch (Exception)
            {
            }

            return _template;
        }

        /// <summary>
        /// An asset with a generic diffuse colour property, which is the one
        /// this factory re-points at its colour.
        /// </summary>
        private static bool IsGeneric(Asset asset)
        {
            if (asset == null) return false;
            try
            {
                return asset.FindByName(Generic.GenericDiffuse) is AssetPropertyDoubleArray4d;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string UniqueAssetName(string baseName)
        {
            // The first candidate is "name asset", then "name asset 2", "name asset 3" and so on.
            // Each candidate sweeps every appearance element in the document.
            string candidate = baseName + " asset";
            int n = 2;
            while (AssetNameExists(candidate))
            {
                candidate = $"{baseName} asset {n}";
                n++;
            }
            return candidate;
        }

        private bool AssetNameExists(string name)
        {
            try
            {
                return new FilteredElementCollector(_doc)
                       .OfClass(typeof(AppearanceAssetElement))
                       .Cast<AppearanceAssetElement>()
                       .Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                // If the collection cannot be read, the name counts as free and the loop ends.
                return false;
            }
        }

        /// <summary>
        /// Revit material names reject a set of characters.
        /// A colour can never contain them, but a prefix someone types might.
        /// </summary>
        private static readonly Regex Illegal = new Regex(@"[:\{\}\[\]\|;<>?`~\\/""']");

        private static string Sanitise(string name)
        {
            // Each illegal character becomes a dash, so a prefix of a/b gives a-b-FF8000.
            string cleaned = Illegal.Replace(name ?? string.Empty, "-").Trim();
            return string.IsNullOrEmpty(cleaned) ? DefaultPrefix : cleaned;
        }

        /// <summary>
        /// This maps a 0–1 channel to a byte. 0.5 gives 128, because Math.Round rounds 127.5 to
        /// even, and values outside 0–1 clamp to 0 or 255.
        /// </summary>
        private static byte ToByte(double value) =>
            (byte)Clamp((int)Math.Round(value * 255.0), 0, 255);

        private static int Clamp(int value, int low, int high) =>
            value < low ? low : (value > high ? high : value);
    }
}
