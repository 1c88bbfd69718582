using PetCompanion.Core.Config;

namespace PetCompanion.Core.Assets;

/// <summary>The check of one pose image.</summary>
public sealed record AssetCheck(string Pose, string Path, AssetStatus Status);

/// <summary>What the pose artwork check found.</summary>
public sealed record AssetReport(IReadOnlyList<AssetCheck> Checks)
{
    public int OkCount => Checks.Count(c => c.Status == AssetStatus.Ok);

    /// <summary>One line per pose that is not usable, e.g. "idle: Missing (pet/idle.png)".</summary>
    public IReadOnlyList<string> Problems =>
        Checks.Where(c => c.Status != AssetStatus.Ok).Select(c => $"{c.Pose}: {c.Status} ({c.Path})").ToList();

    /// <summary>For example "12/13 poses ok".</summary>
    public string Summary => $"{OkCount}/{Checks.Count} poses ok";
}

/// <summary>Checks the configured pose images are there and are PNGs with alpha.</summary>
public static class AssetValidator
{
    public static AssetReport ValidatePoses(PetConfig config) =>
        new(config.Poses.Keys.Select(pose =>
        {
            var path = config.ResolvePosePath(pose) ?? "";
            var png = PetAssets.Exists(path) ? PngInfo.TryRead(path) : null;
            var status = !PetAssets.Exists(path) ? AssetStatus.Missing
                : png is null ? AssetStatus.NotPng
                : !png.HasAlphaChannel ? AssetStatus.NoAlpha
                : AssetStatus.Ok;
            return new AssetCheck(pose, path, status);
        }).ToList());
}
