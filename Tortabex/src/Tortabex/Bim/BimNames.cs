namespace Tortabex.Bim;

/// <summary>Keys of the extra properties a tool records on its BIM elements.</summary>
internal static class BimPropertyNames
{
    public const string PlacementIndex = "PlacementIndex";
    public const string Scale = "Scale";
    public const string Tool = "Tool";
    public const string Role = "Role";
    public const string PixyElementId = "PixyElementId";
    public const string RevitAxisWorldLocation = "RevitAxisWorldLocation";
    public const string RevitAxisWorldDirection = "RevitAxisWorldDirection";
    public const string RotationAngle = "RotationAngle";
    public const string ProductEnvelopeShape = "ProductEnvelopeShape";
    public const string BimToolFamily = "BimToolFamily";
    public const string BimToolGlobalIndex = "BimToolGlobalIndex";
    public const string BimToolPanelSize = "BimToolPanelSize";
    public const string Clipped = "Clipped";
    public const string OpenFraction = "OpenFraction";
    public const string ProductFade = "ProductFade";
    public const string ProductFadeOrigin = "ProductFadeOrigin";
    public const string ProductFadeIntensity = "ProductFadeIntensity";
}

/// <summary>Roles and variants of registered copies: a plain quantity copy or a scaled one.</summary>
internal static class BimStandardNames
{
    public const string Quantity = "Quantity";
    public const string Scaled = "Scaled";
    /// <summary>Variant of a scaled copy; {0} is the scale factor.</summary>
    public const string ScaledParameter = "Scaled {0}";
}

/// <summary>Roles that map to their own IFC classes.</summary>
internal static class BimRoles
{
    public const string Frame = "Frame";
    public const string Node = "Node";
}

/// <summary>Keys in the ownership record's extra values.</summary>
internal static class PixyParameter
{
    /// <summary>The face an element was generated on.</summary>
    public const string Key_ = "FaceReference";
}

/// <summary>Names the Scale tool records on its output.</summary>
internal static class BimNames
{
    public const string PARAM_FACTOR_X = "FactorX";
    public const string PARAM_FACTOR_Y = "FactorY";
    public const string PARAM_FACTOR_Z = "FactorZ";
    public const string PARAM_ORIGIN = "Origin";
    public const string PARAM_SOURCE_TOOL = "SourceTool";
    public const string PARAM_SOURCE_ROLE = "SourceRole";
    public const string COMPANY = "Pixy";
    public const string APP_MODELLING = "Pixy Modelling";
}
