namespace DalvaLia.Core;

/// <summary>Model ids and provider names the registry dispatches to.</summary>
public static class FalModelQuery
{
    /// <summary>Provider of every non-local model that names no other.</summary>
    public const string ProviderSegment = "fal";

    public const string Gpt1Pro = "fal-ai/gpt-image-2/pro";
    public const string GrokId = "fal-ai/grok4.20/vision";
    public const string GrokReasoningId = "fal-ai/grok4.20/vision/reasoning";
    public const string BreakdownFamilyId = "fal-ai/olm/claude/family-breakdown";
    public const string SegmentationId = "fal-ai/sam3/segment";
    public const string SegmentationName = "SAM 3 segmentation";
    public const string SegmentationPrice = "$0.05 / image";
    public const string SegmentationNotes = "Splits the element into masked parts";
    public const string RevitExtractorId = "fal-ai/revit-extractor";
    public const string Hunyuan3d31Id = "fal-ai/hunyuan3d-v31/image-to-3d";
    public const string FrontalModelId = "fal-ai/bytedance/seedream/v4.5-split/edit";
}

/// <summary>Field names of the fal.ai request payloads.</summary>
public static class FalImageKeys
{
    public const string Local = "image_path";
    public const string Single = "image_url";
    public const string Image = "image";
    public const string Multi = "image_urls";
    public const string OutputFormat = "output_format";
    public const string Format = "format";
    public const string ResponseFormat = "response_format";
    public const string StructuredJson = "structured_json";
    public const string Resolution = "resolution";
    public const string Steps = "num_inference_steps";
    public const string Size = "size";
    public const string EnableReasoning = "enable_reasoning";
    public const string HighReasoningEffort = "high";
    public const string Threshold = "threshold";
    public const string ImageSize = "image_size";
    public const string Iterations = "iterations";
    public const string Passes = "passes";
    public const string TextureSize = "texture_size";
    public const string MaxTokens = "max_tokens";
    public const string FaceCount = "face_count";
    public const string GenerateType = "generate_type";
    public const string LowPoly = "LowPoly";
    public const string EnablePbr = "enable_pbr";
}

/// <summary>Revit category a generated shape lands in unless the user picks another (a BuiltInCategory name).</summary>
public static class Taxonomy
{
    public const string DefaultCategory = "OST_GenericModel";
}

/// <summary>Names of the UI themes stored in Settings.UiTheme.</summary>
public static class TortabexTheme
{
    public const string Dark = "Dark";
}

/// <summary>Values of Settings.BimScheduleMode.</summary>
public static class BimScheduleOptions
{
    public const string ModeCategory = "Category";
}

/// <summary>Library folder types and the file pattern the gallery lists.</summary>
public static class FileDescriptor
{
    public const string Models = "Models";
    public const string Exports = "Exports";
    public const string Ar = "AR";
    public const string GlbExt = "*.glb";
}

/// <summary>Values of the Hi3D split settings.</summary>
public static class Constants
{
    /// <summary>Settings.Hi3DSplitType value that splits a character by body part (Hi3DCharacterPart).</summary>
    public const string SplitCharacterPart = "character";
}
