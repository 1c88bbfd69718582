namespace DalvaLia.Revit
{
    /// <summary>File form an export is saved in.</summary>
    public enum GlbFormat { Glb, Gltf }

    /// <summary>Compression applied after the file is written.</summary>
    public enum GlbCompression { None, Draco }

    /// <summary>Length unit the exported coordinates are written in (see GlbExportSettings.UnitScale).</summary>
    public enum GlbUnit { Meters, Centimeters, Millimeters, Feet, Inches }

    /// <summary>Which materials an export carries.</summary>
    public enum GlbMaterialMode { None, Colors, Textures, ColoursAndTextures, WallPaint }

    /// <summary>Tessellation fineness of an export.</summary>
    public enum GlbDetail { Coarse, Medium, Fine, Maximum }
}
