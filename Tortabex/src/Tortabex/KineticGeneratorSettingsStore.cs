/*
 * Saves kinetic generator options to a JSON file in the user's application-data folder and reads
 * them back, using a flat data-contract DTO. Save copies the option fields into the DTO,
 * flattening the nested sun settings, and overwrites the file. Load reads the DTO and rebuilds the
 * options, clamping numbers to ranges and substituting defaults for missing or out-of-range
 * fields. A file whose driver name is unknown is rebuilt from the fade origin. Both methods catch
 * every exception: Save then does nothing, and Load returns null, as it also does when no file
 * exists.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Tortabex
{
    /// <summary>
    /// DataContractJsonSerializer does not run constructors or property initializers when
    /// deserializing, so absent members arrive as null or zero and Load re-applies its own
    /// defaults. The nullable members let Load tell an absent FadeIntensity, DriverReach, DepthCm
    /// or BrickGapPercent apart from a stored zero.
    /// </summary>
    [DataContract]
    internal sealed class KineticGeneratorOptionsDto
    {
        [DataMember] public string Alignment { get; set; } = "zero";
        [DataMember] public string GridOrigin { get; set; } = "center";
        [DataMember] public double GridRotation { get; set; }
        [DataMember] public double OffsetX { get; set; }
        [DataMember] public double OffsetY { get; set; }
        [DataMember] public bool PreferFamilies { get; set; }
        [DataMember] public int PanelTypeIdx { get; set; }
        [DataMember] public string PanelType { get; set; } = "Cavaletti";
        [DataMember] public double Scale { get; set; } = 1.0;
        [DataMember] public bool FadeEnabled { get; set; }
        [DataMember] public string FadeOrigin { get; set; } = "center";
        [DataMember] public double? FadeIntensity { get; set; }
        [DataMember] public bool SunEnabled { get; set; }
        [DataMember] public int SunMonth { get; set; }
        [DataMember] public int SunDay { get; set; }
        [DataMember] public double SunDesignHour { get; set; }
        [DataMember] public double SunViewPriority { get; set; }
        [DataMember] public string CageData { get; set; }
        [DataMember] public bool CageEnabled { get; set; }
        [DataMember] public double Irregularity { get; set; }
        [DataMember] public int VariationSeed { get; set; }
        [DataMember] public string BrickMotion { get; set; }
        [DataMember] public double PocketPercent { get; set; }
        [DataMember] public string Driver { get; set; }
        [DataMember] public double DriverX { get; set; }
        [DataMember] public double DriverY { get; set; }
        [DataMember] public double DriverAngle { get; set; }
        [DataMember] public double? DriverReach { get; set; }
        [DataMember] public bool DriverInvert { get; set; }
        [DataMember] public string DriverText { get; set; }
        [DataMember] public string DriverImage { get; set; }
        [DataMember] public double? DepthCm { get; set; }
        [DataMember] public double? BrickGapPercent { get; set; }
    }

    internal static class KineticGeneratorSettingsStore
    {
        /// <summary>
        /// The folder is created on every call, so the later File.Open never meets a missing
        /// directory. An exception from either call lands in the caller's catch block.
        /// </summary>
        private static string GetSettingsPath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tortabex");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "kinetic-generator.json");
        }

        /// <summary>
        /// Writes the options in one pass. The stored copy is raw: range clamping happens only in
        /// Load.
        /// </summary>
        public static void Save(KineticGeneratorOptions options)
        {
            // A null argument writes nothing, so any existing file is left as it was.
            if (options == null) return;
            try
            {
                // When Sun is null, SunEnabled is stored as false and the date, hour and priority
                // fall back to 6, 21, 15.0 and 0.25, the same defaults Load applies.
                var dto = new KineticGeneratorOptionsDto
                {
                    Alignment = options.Alignment,
                    GridOrigin = options.GridOrigin,
                    GridRotation = options.GridRotation,
                    OffsetX = options.OffsetX,
                    OffsetY = options.OffsetY,
                    PreferFamilies = options.PreferFamilies,
                    PanelTypeIdx = options.PanelTypeIdx,
                    PanelType = options.PanelType,
                    Scale = options.Scale,
                    FadeEnabled = options.FadeEnabled,
                    FadeOrigin = options.FadeOrigin,
                    FadeIntensity = options.FadeIntensity,
                    SunEnabled = options.Sun?.Enabled == true,
                    SunMonth = options.Sun?.Month ?? 6,
                    SunDay = options.Sun?.Day ?? 21,
                    SunDesignHour = options.Sun?.DesignHour ?? 15.0,
                    SunViewPriority = options.Sun?.ViewPriority ?? 0.25,
                    CageData = options.CageData,
                    CageEnabled = options.CageEnabled,
                    Irregularity = options.Irregularity,
                    VariationSeed = options.VariationSeed,
                    BrickMotion = options.BrickMotion,
                    PocketPercent = options.PocketPercent,
                    Driver = options.Driver,
                    DriverX = options.DriverX,
                    DriverY = options.DriverY,
                    DriverAngle = options.DriverAngle,
                    DriverReach = options.DriverReach,
                    DriverInvert = options.DriverInvert,
                    DriverText = options.DriverText,
                    DriverImage = options.DriverImage,
                    DepthCm = options.DepthCm,
                    BrickGapPercent = options.BrickGapPercent,
                };
                var serializer = new DataContractJsonSerializer(typeof(KineticGeneratorOptionsDto));
                // FileMode.Create truncates an existing file, so a shorter payload leaves no
                // trailing bytes from the previous save.
                using (var stream = File.Open(GetSettingsPath(), FileMode.Create, FileAccess.Write))
                    serializer.WriteObject(stream, dto);
            }
            catch (Exception) { /* persistence is best-effort */ }
        }

        /// <summary>
        /// Returns null when there is no file, when the JSON deserializes to nothing, or when any
        /// exception is thrown. Otherwise it returns a fully populated options object.
        /// </summary>
        public static KineticGeneratorOptions Load()
        {
            try
            {
                var path = GetSettingsPath();
                if (!File.Exists(path)) return null;
                var serializer = new DataContractJsonSerializer(typeof(KineticGeneratorOptionsDto));
                using (var stream = File.OpenRead(path))
                {
                    // The as-cast yields null for a JSON null payload, and that case returns null
                    // rather than a default object.
                    var dto = serializer.ReadObject(stream) as KineticGeneratorOptionsDto;
                    if (dto == null) return null;
                    // An empty or absent fade origin is read as "center" before it is converted to
                    // legacy driver coordinates.
                    var fadeOrigin = string.IsNullOrEmpty(dto.FadeOrigin) ? "center" : dto.FadeOrigin;
                    // The driver is treated as known only if its exact name appears in
                    // DriverNames. A missing or unrecognized name becomes "none", and the driver
                    // then takes its X/Y from the legacy fade-origin percentages, an angle of 0
                    // and a default reach of 100 instead of 60.
                    var driverKnown = Array.IndexOf(KineticGeneratorEngine.DriverNames, dto.Driver) >= 0;
                    var (legacyOriginX, legacyOriginY) = KineticGeneratorEngine.LegacyOriginPercent(fadeOrigin);
                    // Example with a known driver: DriverX 130 clamps to 100, an absent DepthCm
                    // becomes 40 and a DepthCm of 1 becomes 2. Scale of zero or below becomes 1.0,
                    // and a VariationSeed of zero or below becomes 1. Any BrickMotion other than
                    // "runningBond" becomes "inline". A SunMonth outside 1 to 12 becomes 6. A
                    // SunMonth below 1 also resets ViewPriority to 0.25, because the file is then
                    // read as having no sun settings. Day is only checked against the lower bound
                    // of 1. Cage data is kept only if PatternCage.Parse returns non-null for it,
                    // and the cage stays enabled only under that same condition.
                    return new KineticGeneratorOptions
                    {
                        Driver = driverKnown ? dto.Driver : "none",
                        DriverX = driverKnown ? Math.Max(0.0, Math.Min(100.0, dto.DriverX)) : legacyOriginX,
                        DriverY = driverKnown ? Math.Max(0.0, Math.Min(100.0, dto.DriverY)) : legacyOriginY,
                        DriverAngle = driverKnown ? dto.DriverAngle : 0.0,
                        DriverReach = Math.Max(0.0, Math.Min(100.0, dto.DriverReach ?? (driverKnown ? 60.0 : 100.0))),
                        DriverInvert = dto.DriverInvert,
                        DriverText = string.IsNullOrWhiteSpace(dto.DriverText) ? "TORTABEX" : dto.DriverText,
                        DriverImage = dto.DriverImage,
                        DepthCm = Math.Max(2.0, Math.Min(500.0, dto.DepthCm ?? 40.0)),
                        BrickGapPercent = Math.Max(0.0, Math.Min(60.0, dto.BrickGapPercent ?? 25.0)),
                        Alignment = dto.Alignment ?? "zero",
                        GridOrigin = dto.GridOrigin ?? "center",
                        GridRotation = dto.GridRotation,
                        OffsetX = dto.OffsetX,
                        OffsetY = dto.OffsetY,
                        PreferFamilies = dto.PreferFamilies,
                        PanelTypeIdx = dto.PanelTypeIdx,
                        PanelType = string.IsNullOrEmpty(dto.PanelType) ? "Cavaletti" : dto.PanelType,
                        Scale = dto.Scale > 0 ? dto.Scale : 1.0,
                        FadeEnabled = dto.FadeEnabled,
                        FadeOrigin = string.IsNullOrEmpty(dto.FadeOrigin) ? "center" : dto.FadeOrigin,
                        FadeIntensity = dto.FadeIntensity ?? 1.0,
                        Sun = new FinSunSettings
                        {
                            Enabled = dto.SunEnabled,
                            Month = dto.SunMonth >= 1 && dto.SunMonth <= 12 ? dto.SunMonth : 6,
                            Day = dto.SunDay >= 1 ? dto.SunDay : 21,
                            DesignHour = dto.SunDesignHour > 0 ? dto.SunDesignHour : 15.0,
                            ViewPriority = dto.SunMonth >= 1 ? dto.SunViewPriority : 0.25
                        },
                        CageData = Tortabex.PatternLab.PatternCage.Parse(dto.CageData) != null ? dto.CageData : null,
                        CageEnabled = dto.CageEnabled && Tortabex.PatternLab.PatternCage.Parse(dto.CageData) != null,
                        Irregularity = Math.Max(0.0, Math.Min(1.0, dto.Irregularity)),
                        VariationSeed = dto.VariationSeed > 0 ? dto.VariationSeed : 1,
                        BrickMotion = dto.BrickMotion == "runningBond" ? "runningBond" : "inline",
                        PocketPercent = Math.Max(0.0, Math.Min(60.0, dto.PocketPercent)),
                    };
                }
            }
            catch (Exception) { return null; }
        }
    }
}
