/*
 * Fits an image's pixel grid inside a planar face's UV bounds and returns the range as absolute UV
 * values, the form FaceUvBasis.EvaluateUv takes. Stretch uses the whole face. Otherwise the range
 * keeps the image's aspect ratio, filling one axis fully and centring on the other.
 */
using System;
using Autodesk.Revit.DB;

namespace Tortabex;

// Pure-Revit layout helpers for mapping the image grid onto a planar face.


public static class ImageToBlocksUvLayout
{
    
    // The result may be non-square that matches the image aspect ratio.
    // Stretch mode returns the full face range unchanged.
    public static void ComputeMappedUvRange(
        FaceUvBasis basis,
        int imagePixelWidth,
        int imagePixelHeight,
        ImageToBlocksMappingMode mode,
        out double uMapMin, out double uMapMax,
        out double vMapMin, out double vMapMax)
    {
        double faceUMin = basis.FaceUMin;
        double faceUMax = basis.FaceUMax;
        double faceVMin = basis.FaceVMin;
        double faceVMax = basis.FaceVMax;
        double faceUrange = faceUMax - faceUMin;
        double faceVrange = faceVMax - faceVMin;

        if (mode == ImageToBlocksMappingMode.Stretch)
        {
            uMapMin = faceUMin; uMapMax = faceUMax;
            vMapMin = faceVMin; vMapMax = faceVMax;
            return;
        }

        // Max(1, height) guards against division by zero; a zero-height image gets aspect equal to
        // its width.
        double imageAspect  = (double)imagePixelWidth / Math.Max(1, imagePixelHeight);
        double faceAspect   = faceUrange / Math.Max(faceVrange, 1e-12);

        // Example: face U 0..10, V 0..4 (aspect 2.5), image 400×100 (aspect 4). Then mappedV = 2.5
        // and centerV = 0.75, giving V 0.75..3.25 with U full.
        if (imageAspect > faceAspect)
        {
            double mappedV = faceUrange / imageAspect;
            double centerV    = (faceVrange - mappedV) * 0.5;
            uMapMin = faceUMin;                   uMapMax = faceUMax;
            vMapMin = faceVMin + centerV;     vMapMax = faceVMax - centerV;
        }
        else
        {
            // Example: a 100×100 image (aspect 1) on the same face gives mappedU = 4 and centerU =
            // 3, so U runs 3..7 with V full.
            double mappedU    = faceVrange * imageAspect;
            double centerU    = (faceUrange - mappedU) * 0.5;
            uMapMin = faceUMin + centerU;     uMapMax = faceUMax - centerU;
            vMapMin = faceVMin;                    vMapMax = faceVMax;
        }
    }


}
