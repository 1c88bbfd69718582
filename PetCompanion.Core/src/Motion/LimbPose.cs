namespace PetCompanion.Core.Motion
{
    /// <summary>
    /// The offset and rotation of a limb relative to its rest position.
    /// </summary>
    public readonly record struct LimbPose(double Dx, double Dy, double Angle)
    {
        public static LimbPose Lerp(LimbPose a, LimbPose b, double w)
            => new(a.Dx + (b.Dx - a.Dx) * w, a.Dy + (b.Dy - a.Dy) * w, a.Angle + (b.Angle - a.Angle) * w);

        public static readonly LimbPose Rest = new(0, 0, 0);
    }
}
