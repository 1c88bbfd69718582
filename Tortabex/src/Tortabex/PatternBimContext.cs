using System;
using System.Linq;
using Tortabex.Bim;
using Tortabex.PatternLab;
namespace Tortabex
{
    /// <summary>The shared BIM-provenance context for one generation run, threaded
    /// through the pattern generators. It carries the run + host + face identity and a
    /// fingerprint of the settings that affect geometry (toggling a parameter changes the
    /// geometry, so it must change the logical key → a different element, not a false
    /// reuse). Each generated element is then registered with Role + LogicalKey +
    /// InputParameters.</summary>
    internal sealed class PatternBimContext
    {
        private readonly BimRun run;
        private readonly string hostUniqueId;
        private readonly string faceKey;
        private readonly double areaScale;
        private readonly string digest;

        public PatternBimContext(BimRun run, string hostUniqueId, string faceKey,
                                 PatternOptions options, double areaScale = 1.0)
        {
            this.run = run;
            this.hostUniqueId = hostUniqueId;
            this.faceKey = faceKey;
            this.areaScale = areaScale;
            digest = SettingsDigest(options);
        }

        public BimRun Run
        {
            get
            {
                return run;
            }
        }

        public string HostUniqueId
        {
            get
            {
                return hostUniqueId;
            }
        }

        public string FaceKey
        {
            get
            {
                return faceKey;
            }
        }

        public double AreaScale
        {
            get
            {
                return areaScale;
            }
        }

        public string Digest
        {
            get
            {
                return digest;
            }
        }

        /// <summary>A stable digest of every geometry-affecting option, ordered by name so
        /// it is independent of option ordering. Two runs producing the same digest and
        /// same host/face reuse elements; any changed setting yields a new digest, so the
        /// affected elements regenerate rather than being falsely reused.</summary>
        internal static string SettingsDigest(PatternOptions o)
        {
            // With no options there is no digest, so per-cell logical keys are built with a null
            // digest.
            if (o == null)
            {
                return null;
            }

            // Only readable, non-indexed properties of primitive, string or enum type feed the
            // digest, sorted by ordinal name so the result does not depend on reflection order;
            // three named properties are left out of the fingerprint.
            return PixyIdentity.SettingsDigest(typeof(PatternOptions).GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                    && (p.PropertyType.IsPrimitive || p.PropertyType == typeof(string)
                        || p.PropertyType.IsEnum)
                    && p.Name != Strings.cBigFaceFadeOverride
                    && p.Name != Strings.cBimReferenceLevelName
                    && p.Name != Strings._10)
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p =>
                {
                    // A getter that throws contributes a null value instead of aborting the
                    // digest, so one failing property still yields a digest for the rest.
                    object v = null;
                    try
                    {
                        v = p.GetValue(o);
                    }
                    catch
                    {
                    }

                    // Invariant culture keeps numbers formatted the same on every machine; a
                    // culture-specific decimal separator would change the digest and break reuse.
                    return (object)(p.Name + Strings._9 + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                })
                .ToArray());
        }

        /// <summary>Register one generated element with the run: Role/LogicalKey/
        /// InputParameters plus a readable summary of the settings.
        /// <paramref name="perCell"/> gives each cell/stone its own identity within the
        /// family/type set, while the shared trims register one element per face.</summary>
        public BimElementSpec Register(Autodesk.Revit.DB.Element e, string role, string slot,
                                       PatternOptions options, bool perCell)
        {
            BimElementSpec spec = run.Add(e.Id, role);
            spec.Variant = options?.PatternType;
            // Per-cell elements include the settings digest and slot, so a changed setting gives a
            // new key and a new element; shared elements keep one key per host, face and role,
            // regardless of settings.
            spec.LogicalKey = perCell
                ? PixyIdentity.LogicalKey(Strings._11, hostUniqueId, faceKey, role, digest, slot)
                : PixyIdentity.LogicalKey(Strings._11, hostUniqueId, faceKey, role);
            spec.HostUniqueId = hostUniqueId;
            spec.MaterialId = options?.MaterialId;

            if (options != null)
            {
                // The stored inputs are versioned at 1 and encode the options together with the
                // area scale, so regeneration can rebuild from the same values.
                BimRegeneration.StoreInputs(spec, Strings._12, 1,
                    Relations.TortabexRelations.Encode(options, areaScale));
            }

            // Scale and rotation are recorded only for standard patterns, not for lab patterns or
            // the pattern type compared against Strings._13.
            bool recorded = options != null
                && !PatternLabCatalog.IsLab(options.PatternType)
                && !string.Equals(options.PatternType, Strings._13, StringComparison.OrdinalIgnoreCase);
            if (recorded)
            {
                spec.Scale = options.Scale;
                // RotationAngle is in degrees and the spec stores radians, e.g. 90 becomes about
                // 1.5708.
                spec.Rotation = options.RotationAngle * Math.PI / 180.0;
            }

            if (options != null && PatternLabCatalog.IsLab(options.PatternType))
            {
                spec.Seed = options.LabSeed;
                spec.Details = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    Strings._17, options.PatternType,
                    options.CreateHoles ? Strings._15 : Strings._16,
                    options.LabCellCm, options.LabRibCm, options.LabDriver, options.LabVariation,
                    options.LabInvert ? Strings._18 : Strings._4);
                spec.With(Strings._19, options.LabDriver);
            }
            else if (options != null)
            {
                // A seed is stored only when the pattern actually uses randomness, either through
                // randomization or this special pattern type, compared here case-sensitively
                // unlike the check above.
                if (options.RandomizePattern
                    || string.Equals(options.PatternType, Strings._13, StringComparison.Ordinal))
                {
                    spec.Seed = options.Seed;
                }

                spec.Details = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    Strings._20, options.PatternType,
                    options.CreateHoles ? Strings._15 : Strings._16,
                    options.Scale, options.Spacing,
                    Math.Abs(options.RotationAngle) > 1e-9
                        ? string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings._21, options.RotationAngle)
                        : Strings._4,
                    options.EnableFading ? Strings._22 + options.FadeOrigin : Strings._4);
            }

            // These tags are added for every element, including ones registered without options.
            spec.With(Strings._23, faceKey)
                .With(Strings._24, options?.PatternType)
                .With(Strings._25, options?.CreateHoles == true ? Strings._26 : Strings._27);

            return spec;
        }

        /// <summary>The names, keys and summary formats this context writes.</summary>
        private static class Strings
        {
            // PatternOptions properties of other versions, and the wall id, that never change geometry.
            public const string cBigFaceFadeOverride = "BigFaceFadeOverride";
            public const string cBimReferenceLevelName = "BimReferenceLevelName";
            public const string _10 = "LastWallId";
            public const string _4 = "";
            public const string _9 = "=";
            public const string _11 = "Pattern";
            public const string _12 = "PatternOptions";
            public static string _13 => PatternTypeNames.VORONOI;
            public const string _15 = "holes";
            public const string _16 = "solids";
            public const string _17 = "{0} {1}, cell {2} cm, rib {3} cm, driver {4}, variation {5}{6}";
            public const string _18 = ", inverted";
            public const string _19 = "LabDriver";
            public const string _20 = "{0} {1}, scale {2}, spacing {3}{4}{5}";
            public const string _21 = ", rotation {0}°";
            public const string _22 = ", fade from ";
            public const string _23 = PixyParameter.Key_;
            public const string _24 = "PatternType";
            public const string _25 = "Mode";
            public const string _26 = "Holes";
            public const string _27 = "Solids";
        }
    }
}
