namespace RevitPano.Stitch;

/// <summary>Resamples the six cube faces into one equirectangular (2:1) panorama.</summary>
public static class EquirectStitcher
{
    /// <param name="faces">Faces in <see cref="CubeFaces.Directions"/> order.</param>
    /// <param name="width">Output width; the height is half of it.</param>
    /// <param name="faceFovDegrees">Field of view each face was captured with (over 90 means the faces overlap).</param>
    /// <param name="centerAzimuthRad">Azimuth, from +Y toward +X, that lands in the middle column.</param>
    /// <returns>BGRA pixels, rows top (zenith) to bottom (nadir).</returns>
    public static byte[] Stitch(FaceImage[] faces, int width, double faceFovDegrees, double centerAzimuthRad)
    {
        if (faces == null || faces.Length != 6) throw new ArgumentException("Six cube faces are needed.", nameof(faces));
        int height = width / 2;
        var output = new byte[width * height * 4];
        double halfExtent = Math.Tan(faceFovDegrees * Math.PI / 360.0);
        var rights = new Vec3[6];
        for (int f = 0; f < 6; f++)
            rights[f] = Vec3.Cross(CubeFaces.Directions[f].Forward, CubeFaces.Directions[f].Up);

        for (int row = 0; row < height; row++)
        {
            double elevation = (0.5 - (row + 0.5) / height) * Math.PI;
            double cosEl = Math.Cos(elevation), sinEl = Math.Sin(elevation);
            for (int col = 0; col < width; col++)
            {
                double azimuth = centerAzimuthRad + ((col + 0.5) / width - 0.5) * 2.0 * Math.PI;
                var direction = new Vec3(Math.Sin(azimuth) * cosEl, Math.Cos(azimuth) * cosEl, sinEl);

                // The face looking most nearly along the ray holds it.
                int best = 0;
                double bestDot = double.MinValue;
                for (int f = 0; f < 6; f++)
                {
                    double d = Vec3.Dot(direction, CubeFaces.Directions[f].Forward);
                    if (d > bestDot) { bestDot = d; best = f; }
                }

                var face = faces[best];
                double x = Vec3.Dot(direction, rights[best]) / bestDot / halfExtent;
                double y = Vec3.Dot(direction, CubeFaces.Directions[best].Up) / bestDot / halfExtent;
                int px = Math.Clamp((int)((x + 1.0) * 0.5 * face.Width), 0, face.Width - 1);
                int py = Math.Clamp((int)((1.0 - y) * 0.5 * face.Height), 0, face.Height - 1);
                Buffer.BlockCopy(face.Bgra, (py * face.Width + px) * 4, output, (row * width + col) * 4, 4);
            }
        }
        return output;
    }
}
