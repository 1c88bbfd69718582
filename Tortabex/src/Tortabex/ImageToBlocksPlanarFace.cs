using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Tortabex;

// Face selection

// The filter accepts any element; only references that resolve
// to a planar face are allowed.

public sealed class PlanarFaceSelectionFilter : ISelectionFilter
{
    private readonly Document _doc;


    public PlanarFaceSelectionFilter(Document doc)
    {
        // The document is needed to resolve each reference back to its element.
        _doc = doc ?? throw new ArgumentNullException(bva.epy.Hf());
    }

    /// <summary>
    /// Every element passes, so the pick cursor can hover any element; filtering happens per face
    /// in AllowReference.
    /// </summary>
    public bool AllowElement(Element elem)
    {
        return true;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        if (reference == null) return false;
        try
        {
            var elem = _doc.GetElement(reference.ElementId);
            if (elem == null) return false;

            // Only a reference that resolves to a PlanarFace passes; curved faces, edges and
            // elements without geometry are rejected.
            var geo = elem.GetGeometryObjectFromReference(reference);
            return geo is PlanarFace;
        }
        catch
        {
            return false;
        }
    }
}

// Face Uv-Basis
// planar face gets its own private UV coordinate frame.

public sealed class FaceUvBasis
{
    // 3D point at UV (faceUMin, faceVMin)
    private readonly XYZ _p0;
    public XYZ P0 => _p0;

    // 3D step per unit of U
    private readonly XYZ _du;
    public XYZ Du => _du;

    // 3D step per unit of V
    private readonly XYZ _dv;
    public XYZ Dv => _dv;

    // Where the face points
    private readonly XYZ _normal;
    public XYZ Normal => _normal;

    // Raw UV Extents
    private readonly double _faceUMin;
    public double FaceUMin => _faceUMin;
    private readonly double _faceUMax;
    public double FaceUMax => _faceUMax;
    private readonly double _faceVMin;
    public double FaceVMin => _faceVMin;
    private readonly double _faceVMax;
    public double FaceVMax => _faceVMax;

    // Constructed through FromPlanarFace;
    private FaceUvBasis(
        XYZ p0, XYZ du, XYZ dv, XYZ normal,
        double uMin, double uMax, double vMin, double vMax)
    {
        _p0 = p0;
        _du = du;
        _dv = dv;
        _normal = normal;
        _faceUMin = uMin;
        _faceUMax = uMax;
        _faceVMin = vMin;
        _faceVMax = vMax;
    }


    /// <summary>
    /// Creates a FaceUvBasis from a planar face.
    /// </summary>
    public static FaceUvBasis FromPlanarFace(PlanarFace face)
    {
        if (face == null) throw new ArgumentNullException(bva.epy.aFm());

        // The UV bounding box covers the face's full parameter range, including holes or trimmed
        // regions.
        var bbUv = face.GetBoundingBox();

        double uMin = bbUv.Min.U;
        double uMax = bbUv.Max.U;
        double vMin = bbUv.Min.V;
        double vMax = bbUv.Max.V;

        double uLen = uMax - uMin;
        double vLen = vMax - vMin;
        // Degenerate ranges are clamped to 1e-12 so the divisions below never divide by zero.
        if (uLen < 1e-12) uLen = 1e-12;
        if (vLen < 1e-12) vLen = 1e-12;

        // Sample 3 corners
        XYZ p0  = face.Evaluate(new UV(uMin, vMin)); 
        XYZ p10 = face.Evaluate(new UV(uMax, vMin)); 
        XYZ p01 = face.Evaluate(new UV(uMin, vMax)); 

        // Stepping vectors per unit U and V
        XYZ du = (p10 - p0) / uLen; 
        XYZ dv = (p01 - p0) / vLen; 

        XYZ normal = face.FaceNormal;
        // A zero-length FaceNormal falls back to Du × Dv, whose sign follows the UV orientation.
        if (normal.GetLength() < 1e-12)
            normal = du.CrossProduct(dv).Normalize();
        else
            normal = normal.Normalize();

        return new FaceUvBasis(p0, du, dv, normal,
            uMin, uMax, vMin, vMax);
    }

    // absolute UV
    public XYZ EvaluateUv(double u, double v)
    {
        // Takes absolute face UV, not 0..1 normalised values; (FaceUMin, FaceVMin) maps to P0.
        double uOffset = u - FaceUMin;
        double vOffset = v - FaceVMin;
        return P0 + Du * uOffset + Dv * vOffset;
    }
}
