using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Tortabex
{
    /// <summary>
    /// Serialized form of the fin options (everything but the picked surfaces and the material,
    /// which belong to one document). Nullable members let Load tell a value missing from older
    /// files apart from a stored zero.
    /// </summary>
    [DataContract]
    internal sealed class FinGeneratorOptionsDto
    {
        [DataMember] public string Direction { get; set; }
        [DataMember] public double? PanelWidthCm { get; set; }
        [DataMember] public double? PanelSpacingCm { get; set; }
        [DataMember] public double? PanelDepthCm { get; set; }
        [DataMember] public double? EdgeMarginCm { get; set; }
        [DataMember] public int Limit { get; set; }
        [DataMember] public bool EnableHeight { get; set; }
        [DataMember] public bool GeneratingAreaBelow { get; set; }
        [DataMember] public List<FinGeneratorControlHandleDto> Handles { get; set; }
        [DataMember] public bool EnableRotation { get; set; }
        [DataMember] public string RotationPreset { get; set; }
        [DataMember] public double? RotationMaxAngleDeg { get; set; }
        [DataMember] public int Seed { get; set; }
        [DataMember] public bool EnableTwist { get; set; }
        [DataMember] public double? TwistMaxAngleDeg { get; set; }
        [DataMember] public bool TwistClockwise { get; set; }
        [DataMember] public bool EnableScale { get; set; }
        [DataMember] public double? ScaleMin { get; set; }
        [DataMember] public double? ScaleMax { get; set; }
        [DataMember] public bool ScaleAffectsWidth { get; set; }
        [DataMember] public double SwayAmplitudeCm { get; set; }
        [DataMember] public double? SwayWaves { get; set; }
        [DataMember] public double SwayPhaseShift { get; set; }
        [DataMember] public string Profile { get; set; }
        [DataMember] public FinReliefSettings Relief { get; set; }
        [DataMember] public bool SunEnabled { get; set; }
        [DataMember] public int SunMonth { get; set; }
        [DataMember] public int SunDay { get; set; }
        [DataMember] public double SunDesignHour { get; set; }
        [DataMember] public double SunViewPriority { get; set; }
        [DataMember] public double SnapCm { get; set; }
        [DataMember] public bool CageEnabled { get; set; }
        [DataMember] public string CageData { get; set; }
    }

    /// <summary>
    /// Stores and restores the fin options in a per-user JSON file. Failures never propagate to the
    /// caller; Load then gives the defaults.
    /// </summary>
    internal static class FinGeneratorSettingsStore
    {
        private static string GetSettingsPath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tortabex");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "fin-generator.json");
        }

        /// <summary>The settings of these options as they are stored (also the preview's change key).</summary>
        public static FinGeneratorOptionsDto ToDto(FinGeneratorOptions options) => new FinGeneratorOptionsDto
        {
            Direction = options.Direction,
            PanelWidthCm = options.PanelWidthCm,
            PanelSpacingCm = options.PanelSpacingCm,
            PanelDepthCm = options.PanelDepthCm,
            EdgeMarginCm = options.EdgeMarginCm,
            Limit = options.Limit,
            EnableHeight = options.EnableHeight,
            GeneratingAreaBelow = options.GeneratingAreaBelow,
            Handles = options.Handles?.Select(h => new FinGeneratorControlHandleDto
            {
                Position = h.Position, Height = h.Height, Rotation = h.Rotation,
                Twist = h.Twist, Scale = h.Scale, IsEndpoint = h.IsEndpoint
            }).ToList(),
            EnableRotation = options.EnableRotation,
            RotationPreset = options.RotationPreset,
            RotationMaxAngleDeg = options.RotationMaxAngleDeg,
            Seed = options.Seed,
            EnableTwist = options.EnableTwist,
            TwistMaxAngleDeg = options.TwistMaxAngleDeg,
            TwistClockwise = options.TwistClockwise,
            EnableScale = options.EnableScale,
            ScaleMin = options.ScaleMin,
            ScaleMax = options.ScaleMax,
            ScaleAffectsWidth = options.ScaleAffectsWidth,
            SwayAmplitudeCm = options.SwayAmplitudeCm,
            SwayWaves = options.SwayWaves,
            SwayPhaseShift = options.SwayPhaseShift,
            Profile = options.Profile,
            Relief = options.Relief?.Clone(),
            SunEnabled = options.Sun?.Enabled == true,
            SunMonth = options.Sun?.Month ?? 6,
            SunDay = options.Sun?.Day ?? 21,
            SunDesignHour = options.Sun?.DesignHour ?? 15.0,
            SunViewPriority = options.Sun?.ViewPriority ?? 0.25,
            SnapCm = options.SnapCm,
            CageEnabled = options.CageEnabled,
            CageData = options.CageData,
        };

        public static void Save(FinGeneratorOptions options)
        {
            if (options == null) return;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(FinGeneratorOptionsDto));
                using (var stream = File.Open(GetSettingsPath(), FileMode.Create, FileAccess.Write))
                    serializer.WriteObject(stream, ToDto(options));
            }
            catch (Exception) { /* persistence is best-effort */ }
        }

        /// <summary>The last saved settings, or the defaults when there are none or they can't be read.</summary>
        public static FinGeneratorOptions Load()
        {
            var defaults = new FinGeneratorOptions();
            try
            {
                var path = GetSettingsPath();
                if (!File.Exists(path)) return defaults;
                var serializer = new DataContractJsonSerializer(typeof(FinGeneratorOptionsDto));
                using (var stream = File.OpenRead(path))
                {
                    if (!(serializer.ReadObject(stream) is FinGeneratorOptionsDto dto)) return defaults;
                    // The handle DTO's initialisers don't run on deserialisation, so a missing
                    // height or scale reads 0; those fall back to 0.5 and 1.
                    var handles = dto.Handles?.Where(h => h != null).Select(h => new FinGeneratorControlHandle
                    {
                        Position = Math.Max(0, Math.Min(1, h.Position)),
                        Height = h.Height > 0 ? Math.Min(1, h.Height) : 0.5,
                        Rotation = h.Rotation, Twist = h.Twist,
                        Scale = h.Scale > 0 ? h.Scale : 1,
                        IsEndpoint = h.IsEndpoint
                    }).ToList();
                    return new FinGeneratorOptions
                    {
                        Direction = dto.Direction == FinGeneratorOptions.DirVertical ? FinGeneratorOptions.DirVertical : FinGeneratorOptions.DirHorizontal,
                        PanelWidthCm = dto.PanelWidthCm ?? defaults.PanelWidthCm,
                        PanelSpacingCm = dto.PanelSpacingCm ?? defaults.PanelSpacingCm,
                        PanelDepthCm = dto.PanelDepthCm ?? defaults.PanelDepthCm,
                        EdgeMarginCm = dto.EdgeMarginCm ?? defaults.EdgeMarginCm,
                        Limit = Math.Max(0, dto.Limit),
                        EnableHeight = dto.EnableHeight,
                        GeneratingAreaBelow = dto.GeneratingAreaBelow,
                        Handles = handles != null && handles.Count >= 2 ? handles : defaults.Handles,
                        EnableRotation = dto.EnableRotation,
                        RotationPreset = FinGeneratorEngine.RotationPresets.Contains(dto.RotationPreset) ? dto.RotationPreset : defaults.RotationPreset,
                        RotationMaxAngleDeg = dto.RotationMaxAngleDeg ?? defaults.RotationMaxAngleDeg,
                        Seed = dto.Seed > 0 ? dto.Seed : 1,
                        EnableTwist = dto.EnableTwist,
                        TwistMaxAngleDeg = dto.TwistMaxAngleDeg ?? defaults.TwistMaxAngleDeg,
                        TwistClockwise = dto.TwistClockwise,
                        EnableScale = dto.EnableScale,
                        ScaleMin = dto.ScaleMin > 0 ? dto.ScaleMin.Value : 1,
                        ScaleMax = dto.ScaleMax > 0 ? dto.ScaleMax.Value : 1,
                        ScaleAffectsWidth = dto.ScaleAffectsWidth,
                        SwayAmplitudeCm = Math.Max(0, dto.SwayAmplitudeCm),
                        SwayWaves = dto.SwayWaves ?? defaults.SwayWaves,
                        SwayPhaseShift = dto.SwayPhaseShift,
                        Profile = string.IsNullOrEmpty(dto.Profile) ? defaults.Profile : dto.Profile,
                        Relief = dto.Relief ?? new FinReliefSettings(),
                        Sun = new FinSunSettings
                        {
                            Enabled = dto.SunEnabled,
                            Month = dto.SunMonth >= 1 && dto.SunMonth <= 12 ? dto.SunMonth : 6,
                            Day = dto.SunDay >= 1 ? dto.SunDay : 21,
                            DesignHour = dto.SunDesignHour > 0 ? dto.SunDesignHour : 15.0,
                            ViewPriority = dto.SunMonth >= 1 ? dto.SunViewPriority : 0.25
                        },
                        SnapCm = Math.Max(0, dto.SnapCm),
                        CageData = Tortabex.PatternLab.PatternCage.Parse(dto.CageData) != null ? dto.CageData : null,
                        CageEnabled = dto.CageEnabled && Tortabex.PatternLab.PatternCage.Parse(dto.CageData) != null,
                    };
                }
            }
            catch (Exception) { return defaults; }
        }
    }
}
