using System;
using Autodesk.Revit.DB;
using static Tortabex.ImageToBlocksWindow;

namespace Tortabex;


public class ImageToBlocksWindowState
{
    // Geometry
    public double BlockSize { get; set; }
    /// <summary>
    /// PixelThickness, RandomizeThickness and DepthFromImage together decide how each cell's
    /// extrusion depth is chosen.
    /// </summary>
    public double PixelThickness { get; set; }
    public bool RandomizeThickness { get; set; }
    public bool DepthFromImage { get; set; }
    // Materials
    public bool MaterialsByColor { get; set; }
    /// <summary>
    /// Defaults mark the unset state: LivePreview null, Threshold and PlacementMethodIndex -1,
    /// window position -1, material invalid.
    /// </summary>
    public int ColorCount { get; set; } = 4;
    public bool? LivePreview { get; set; } = null; // null = unset
    // Image
    public double OutputWidth { get; set; }
    public double OutputHeight { get; set; }
    public int Threshold { get; set; } = -1;
    public bool InvertColors { get; set; }

    public BlockMode Mode { get; set; }


    // Session and face signatures

    internal System.Guid DocumentSession { get; set; }
    /// <summary>
    /// FaceStable and Resolution, together with DocumentSession, tell whether a stored face
    /// reference still belongs to the same document session.
    /// </summary>
    internal string FaceStable { get; set; }         
    internal string Resolution { get; set; }  

    
    // Placement options that should be restored to the same state the user last used.
    public bool UsePlanarFace { get; set; }            
    public int PlacementMethodIndex { get; set; } = -1;    // -1 = unset
    public ElementId SelectedMaterialId { get; set; } = ElementId.InvalidElementId;
    /// <summary>
    /// A Reference is valid only within its document, so SelectedFaceReference and FaceUvBasis
    /// should be reused only when DocumentSession matches.
    /// </summary>
    public Reference SelectedFaceReference { get; set; }
    public FaceUvBasis FaceUvBasis { get; set; }
    public bool IsStretchToFace { get; set; }

    // Window position (screen coordinates)

    public double WindowTop { get; set; } = -1;
    public double WindowLeft { get; set; } = -1;

    // Last imported image source 
    public string LastImageSourcePath { get; set; }
}
