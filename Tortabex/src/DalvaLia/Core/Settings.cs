/*
 * Holds the user's preferences and saves them as indented JSON in a Tortabex folder under the
 * roaming application-data folder, with enums written as names. Load reads and deserialises the
 * file, clamps values through Normalise, and falls back to normalised defaults on any failure.
 * Save writes through a temporary file and sets a static failure flag that WarnOnceIfSaveFailed
 * reports. The two tokens live in memory as plain strings but are written only as DPAPI-protected
 * Base64, and files that stored them under their plain names are still read. Environment variables
 * override the stored publish token and endpoint.
 */
using System.Text.Json.Serialization;

namespace DalvaLia.Core;

public sealed class Settings
{
    /// <summary>
    /// The Effective and IsFromEnvironment properties read this variable on every access, so a
    /// value set for the process takes precedence without ever being saved.
    /// </summary>
    public const string PublishTokenEnvVar = "DALVALIA_PUBLISH_TOKEN";
    public const string PublishEndpointEnvVar = "DALVALIA_PUBLISH_ENDPOINT";

    public string ModelLabel { get; set; } = ModelRegistry.Default.Label;
    public DetailLevel Detail { get; set; } = DetailLevel.Standard;
    public int TargetTriangles { get; set; } = 40000;
    public bool FitSize { get; set; } = true;
    public double FitSizeMm { get; set; } = 1000;
    public ColorMode ColorMode { get; set; }
    public int PaletteSize { get; set; } = 12;
    public string Category { get; set; } = Taxonomy.DefaultCategory;
    public bool PickPoint { get; set; } = true;
    public bool KeepGlb { get; set; } = true;
    public bool TrySolid { get; set; }
    public double RotateZDegrees { get; set; } = 0;
    public bool Hi3DSplitEnabled { get; set; } = false;
    public string Hi3DSplitType { get; set; } = "origin";
    public string Hi3DCharacterPart { get; set; } = "clothes";
    public string Hi3DGeneralLevel { get; set; } = "Medium";

    public string PublishEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from JSON, so it reaches disk only through PublishTokenProtected. A value stored
    /// under the old plain name arrives through PublishTokenLegacy.
    /// </summary>
    [JsonIgnore] public string PublishToken { get; set; } = string.Empty;

    public bool SkipPixelSpendConfirmation { get; set; } = false;

    public string CloudDataNoticeAck { get; set; } = string.Empty;

    public string DismissedNoticeId { get; set; } = string.Empty;

    /// <summary>
    /// The getter encrypts on each serialisation and the setter decrypts on load. A file copied to
    /// another Windows account therefore decrypts to an empty token rather than throwing.
    /// </summary>
    [JsonPropertyName("PublishTokenProtected")]
    public string PublishTokenProtected
    {
        get => DpapiProtect(PublishToken);
        set => PublishToken = DpapiUnprotect(value);
    }

    /// <summary>
    /// Write-only, so the serialiser reads the old plain name but never writes it back. An empty
    /// value leaves any token already decrypted in place; when both names hold values, the one
    /// later in the file wins.
    /// </summary>
    [JsonPropertyName("PublishToken")]
    public string PublishTokenLegacy { set { if (!string.IsNullOrEmpty(value)) PublishToken = value; } }

    /// <summary>
    /// Uses DPAPI with the current-user scope and no extra entropy, so only the same Windows
    /// account can decrypt. Empty input and any failure both give an empty string, so a protection
    /// error writes no token.
    /// </summary>
    private static string DpapiProtect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return string.Empty;
        try
        {
            return System.Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(plain), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (System.Exception) { return string.Empty; }
    }

    /// <summary>
    /// The reverse of DpapiProtect: malformed Base64 or data protected by another account gives an
    /// empty string instead of an exception.
    /// </summary>
    private static string DpapiUnprotect(string enc)
    {
        if (string.IsNullOrEmpty(enc)) return string.Empty;
        try
        {
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                System.Convert.FromBase64String(enc), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch (System.Exception) { return string.Empty; }
    }

    public double PublishMaxSizeMb { get; set; } = 15;

    public string CloudEmail { get; set; } = string.Empty;

    [JsonIgnore] public string SupportTicketToken { get; set; } = string.Empty;

    /// <summary>
    /// Uses the same protect-on-write, unprotect-on-read pairing as PublishTokenProtected, with
    /// SupportTicketTokenLegacy reading the old plain name.
    /// </summary>
    [JsonPropertyName("SupportTicketTokenProtected")]
    public string SupportTicketTokenProtected
    {
        get => DpapiProtect(SupportTicketToken);
        set => SupportTicketToken = DpapiUnprotect(value);
    }

    [JsonPropertyName("SupportTicketToken")]
    public string SupportTicketTokenLegacy { set { if (!string.IsNullOrEmpty(value)) SupportTicketToken = value; } }

    public string SupportTicketEmail { get; set; } = string.Empty;

    public string UiLanguage { get; set; } = string.Empty;

    public string UiTheme { get; set; } = TortabexTheme.Dark;

    public bool BimOutputEnabled { get; set; }
    public string BimScheduleMode { get; set; } = BimScheduleOptions.ModeCategory;

    public System.DateTime? CloudTokenIssuedAt { get; set; }
    public bool PublishRealScale { get; set; }

    public string LastQrFolder { get; set; } = string.Empty;
    public string OptimizerRoot { get; set; } = string.Empty;

    public double GlbSimplifyError { get; set; } = 0.002;

    public DalvaLia.Revit.GlbExportSettings GlbExport { get; set; } = new();

    /// <summary>
    /// Marks the one-time export-default migration in Normalise; files without this field
    /// deserialise it as 0.
    /// </summary>
    public int ExportDefaultsVersion { get; set; } = 0;

    /// <summary>
    /// A variable holding only whitespace counts as unset, which matches the test in
    /// EffectivePublishToken.
    /// </summary>
    [JsonIgnore] public bool PublishTokenIsFromEnvironment => !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(PublishTokenEnvVar));
    /// <summary>
    /// A non-blank environment value wins. Either source is trimmed, and a null stored token
    /// becomes empty.
    /// </summary>
    [JsonIgnore] public string EffectivePublishToken => (System.Environment.GetEnvironmentVariable(PublishTokenEnvVar) is { } env && !string.IsNullOrWhiteSpace(env)) ? env.Trim() : (PublishToken ?? string.Empty).Trim();
    /// <summary>
    /// Trims whitespace and then every trailing slash, so "host/api//" becomes "host/api" and
    /// callers can append a path after a single separator.
    /// </summary>
    [JsonIgnore]
    public string EffectivePublishEndpoint => ((System.Environment.GetEnvironmentVariable(PublishEndpointEnvVar) is { } env && !string.IsNullOrWhiteSpace(env)) ? env : PublishEndpoint ?? string.Empty).Trim().TrimEnd('/');

    [JsonIgnore]
    public static string SettingsDirectory =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Tortabex");
    [JsonIgnore]
    public static string SettingsPath => System.IO.Path.Combine(SettingsDirectory, "settings.json");
    /// <summary>
    /// Process-wide and never serialised. Changing it redirects CacheDirectory, which sanitises the
    /// name and creates the folder on each read.
    /// </summary>
    [JsonIgnore] public static string ActiveProjectName { get; set; } = PixyPaths.UnsortedProject;
    [JsonIgnore]
    public static string CacheDirectory => PixyPaths.ModelsFor(ActiveProjectName);

    /// <summary>
    /// Shared by Load and Save so that both agree on formatting and on enums stored as names rather
    /// than numbers.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Any exception, including malformed JSON or an unreadable file, is swallowed and falls
    /// through to defaults. A corrupt file is then overwritten by the next Save.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (System.IO.File.Exists(SettingsPath))
            {
                string raw = System.IO.File.ReadAllText(SettingsPath);
                var s = System.Text.Json.JsonSerializer.Deserialize<Settings>(raw, JsonOptions);
                if (s != null)
                {
                    s.Normalise();
                    // Rewrites the file whenever one of these property names appears, so tokens
                    // loaded from the legacy plain names are saved again in protected form.
                    if (HasPlaintextSecrets(raw))
                        s.Save();
                    return s;
                }
            }
        }
        catch (System.Exception) { }
        var defaults = new Settings();
        defaults.Normalise();
        return defaults;
    }

    /// <summary>
    /// Plain substring tests on the raw text, so a matching name inside a string value also counts.
    /// </summary>
    private static bool HasPlaintextSecrets(string json)
    {
        return json.Contains("\"PublishToken\"") || json.Contains("\"PublishTokenProtected\"")
            || json.Contains("\"SupportTicketToken\"") || json.Contains("\"SupportTicketTokenProtected\"")
            || json.Contains("\"CloudEmail\"");
    }

    /// <summary>
    /// Writes a sibling .tmp file and swaps it in with File.Replace, or with Move when no file
    /// exists yet, so an interrupted write leaves the previous file intact. If that fails, the temp
    /// file is removed and a direct overwrite is tried.
    /// </summary>
    public bool Save()
    {
        string tmpPath = SettingsPath + ".tmp";
        try
        {
            System.IO.Directory.CreateDirectory(SettingsDirectory);
            System.IO.File.WriteAllText(tmpPath, System.Text.Json.JsonSerializer.Serialize(this, JsonOptions));
            if (System.IO.File.Exists(SettingsPath)) System.IO.File.Replace(tmpPath, SettingsPath, null);
            else System.IO.File.Move(tmpPath, SettingsPath);
            return true;
        }
        catch (System.Exception) { try { if (System.IO.File.Exists(tmpPath)) System.IO.File.Delete(tmpPath); } catch (System.Exception) { } }

        try
        {
            System.IO.File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(this, JsonOptions));
            return true;
        }
        catch (System.Exception) { SaveFailed = true; return false; }
    }

    [JsonIgnore]
    public static bool SaveFailed { get; private set; }
    private static bool _saveFailureShown;
    /// <summary>
    /// The static guard shows the dialog at most once per process however many saves fail, and an
    /// error while showing it is ignored.
    /// </summary>
    public static void WarnOnceIfSaveFailed()
    {
        if (!SaveFailed || _saveFailureShown) return;
        _saveFailureShown = true;
        try { DalvaLia.UI.TortabexDialog.Warn(DalvaLia.UI.AppT.PanelTitle, "Cannot save settings to:\n" + SettingsPath + "\n\nCheck that the folder is writable. Your changes will not persist between sessions."); } catch (System.Exception) { }
    }

    /// <summary>
    /// Clamps each numeric field into a fixed range: TargetTriangles of 3,000,000 becomes 2,000,000
    /// and 100 becomes 500. Unknown model labels and blank categories are replaced with defaults.
    /// </summary>
    private void Normalise()
    {
        if (ModelRegistry.ByLabel(ModelLabel) is null)
            ModelLabel = ModelRegistry.Default.Label;
        TargetTriangles = System.Math.Max(500, System.Math.Min(2_000_000, TargetTriangles));
        PaletteSize = System.Math.Max(1, System.Math.Min(256, PaletteSize));
        FitSizeMm = System.Math.Max(1, System.Math.Min(1_000_000, FitSizeMm));
        if (double.IsNaN(RotateZDegrees) || double.IsInfinity(RotateZDegrees)) RotateZDegrees = 0;
        if (string.IsNullOrWhiteSpace(Category)) Category = Taxonomy.DefaultCategory;
        PublishMaxSizeMb = System.Math.Max(1, System.Math.Min(500, PublishMaxSizeMb));
        // NaN or a non-positive value falls back to 0.002 before the 0.5 cap. Positive infinity
        // passes this test and is then capped to 0.5.
        if (double.IsNaN(GlbSimplifyError) || GlbSimplifyError <= 0) GlbSimplifyError = 0.002;
        GlbSimplifyError = System.Math.Min(0.5, GlbSimplifyError);
        GlbExport ??= new DalvaLia.Revit.GlbExportSettings();
        GlbExport.Normalise();
        // One-time migration: files below version 2 get Draco compression and colour materials,
        // and the version is then stamped so that later choices by the user are kept.
        if (ExportDefaultsVersion < 2)
        {
            GlbExport.Compression = DalvaLia.Revit.GlbCompression.Draco;
            GlbExport.MaterialMode = DalvaLia.Revit.GlbMaterialMode.Colors;
            ExportDefaultsVersion = 2;
        }
    }

    /// <summary>
    /// Resolved on each read, so an unknown label gives the registry default.
    /// </summary>
    [JsonIgnore] public FalModel SelectedModel => ModelRegistry.ByLabelOrDefault(ModelLabel);
}
