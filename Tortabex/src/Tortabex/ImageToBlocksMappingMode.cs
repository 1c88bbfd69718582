namespace Tortabex;

/// <summary>How the image is laid onto a picked face: kept at its aspect ratio, or stretched to the face.</summary>
public enum ImageToBlocksMappingMode
{
    ScaleToFit,
    Stretch
}
