using Tortabex.Animation;

namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// Rest-to-authored-rest deformation: arc-length placement of the source
/// rectangle with frame rotation, twist and thickness. Rigid cases can be
/// expressed as a single transform through <see cref="RigidTransform"/>.
/// </summary>
public sealed class BendMap
{
    private readonly BendBasis _basis;
    private readonly BendPath _path;
    private readonly BendSettings _s;
    private readonly double _stretch;

    public double SourceLength => _basis.Length;

    /// <summary>True when the rest-to-authored map is exactly rigid: zero
    /// intensity, or a straight path with unit stretch, unit scale, no twist
    /// and full intensity.</summary>
    public bool Rigid => _s.Intensity == 0 || (_path.IsStraight
        && Math.Abs(_stretch - 1) < 1e-10
        && _s.ScaleStart == 1 && _s.ScaleEnd == 1 && _s.TwistDegrees == 0 && _s.Intensity == 1);

    public BendMap(BendBasis basis, BendPath path, BendSettings settings)
    {
        _basis = settings.ReverseSource ? basis.Reversed() : basis;
        _path = path;
        _s = settings;
        if (!BendPath.Finite(_basis.Start) || !BendPath.Finite(_basis.End) || !BendPath.Finite(_basis.Up)
            || new[] { settings.Start, settings.End, settings.LengthScale, settings.ScaleStart, settings.ScaleEnd, settings.TwistDegrees, settings.RotationDegrees, settings.Along, settings.Horizontal, settings.Vertical, settings.Intensity }.Any(v => !double.IsFinite(v)))
        {
            throw new InvalidOperationException(Tr.BenderNonFiniteSettings);
        }
        if (_basis.Length < 1e-6 || settings.Start < 0 || settings.End > 1
            || settings.End - settings.Start < 1e-5 || settings.LengthScale <= 0
            || settings.ScaleStart <= 0 || settings.ScaleEnd <= 0
            || settings.Intensity < 0 || settings.Intensity > 1)
        {
            throw new InvalidOperationException(Tr.BenderDegenerateSettings);
        }
        // With FitToPath the source is stretched to cover the path from Start to End. For example,
        // a path 20 long with a range from 0.25 to 0.75 and a source 5 long gives a stretch of 2
        // before LengthScale is applied.
        _stretch = (settings.FitToPath ? path.Length * (settings.End - settings.Start) / basis.Length : 1) * settings.LengthScale;
    }

    /// <summary>The unclamped source coordinate along the basis X axis that
    /// the placement maps to a given path distance.</summary>
    internal double SourceStation(double distance) =>
        (distance - _path.Length * _s.Start - _s.Along) / _stretch;

    public double Coordinate(Vec3 p) => (p - _basis.Start).Dot(_basis.X);

    /// <summary>A rigid map expressed for a glTF node (only valid when Rigid).</summary>
    public Affine3 RigidTransform()
    {
        if (!Rigid)
        {
            throw new InvalidOperationException(Tr.BenderNotRigid);
        }
        if (_s.Intensity == 0)
        {
            return Affine3.Identity;
        }
        var (origin, t, y, z) = _path.At(_path.Length * _s.Start + _s.Along);
        var angle = _s.RotationDegrees * Math.PI / 180;
        var yr = y * Math.Cos(angle) + z * Math.Sin(angle);
        var zr = z * Math.Cos(angle) - y * Math.Sin(angle);
        var ex = t * _basis.X.X + yr * _basis.Y.X + zr * _basis.Z.X;
        var ey = t * _basis.X.Y + yr * _basis.Y.Y + zr * _basis.Z.Y;
        var ez = t * _basis.X.Z + yr * _basis.Y.Z + zr * _basis.Z.Z;
        // The translation moves the basis start onto the rotated, offset path origin, so rotation
        // and translation together match Apply.
        var delta = origin + yr * _s.Horizontal + zr * _s.Vertical - ex * _basis.Start.X - ey * _basis.Start.Y - ez * _basis.Start.Z;
        return new Affine3(ex.X, ey.X, ez.X, ex.Y, ey.Y, ez.Y, ex.Z, ey.Z, ez.Z, delta.X, delta.Y, delta.Z);
    }

    public Vec3 Apply(Vec3 p)
    {
        if (_s.Intensity == 0)
        {
            return p;
        }
        var rel = p - _basis.Start;
        var tCoord = rel.Dot(_basis.X);
        // u is clamped for twist and taper, but d is not. A point outside the source range can
        // therefore ask At for a distance outside the path and throw.
        var u = Math.Clamp(tCoord / _basis.Length, 0, 1);
        var d = _path.Length * _s.Start + tCoord * _stretch + _s.Along;
        var fixedFrame = _s.FixedOrientation;
        // With a fixed orientation only the position follows the path, and the frame stays the one
        // at the range start.
        var (origin, _, y, z) = _path.At(d, !_s.FixedOrientation);
        var (_, _, y0, z0) = _path.At(_path.Length * _s.Start);
        var ySrc = fixedFrame ? y0 : y;
        var zSrc = fixedFrame ? z0 : z;
        var angle = (_s.RotationDegrees + _s.TwistDegrees * u) * Math.PI / 180;
        var yr = ySrc * Math.Cos(angle) + zSrc * Math.Sin(angle);
        var zr = zSrc * Math.Cos(angle) - ySrc * Math.Sin(angle);
        var scale = _s.ScaleStart + (_s.ScaleEnd - _s.ScaleStart) * u;
        if (_s.CompensateStretch)
        {
            // Dividing by the square root of the stretch keeps the cross-section area inversely
            // tied to length. For example, a stretch of 4 halves the width and the height.
            scale /= Math.Sqrt(_stretch);
        }
        var result = origin + yr * (rel.Dot(_basis.Y) * scale + _s.Horizontal) + zr * (rel.Dot(_basis.Z) * scale + _s.Vertical);
        // Intensity blends linearly between the unbent point and the bent point, so values between
        // 0 and 1 give a partial bend.
        result = Vec3.Lerp(p, result, _s.Intensity);
        if (!BendPath.Finite(result))
        {
            throw new InvalidOperationException(Tr.BenderNonFiniteMap);
        }
        return result;
    }

    /// <summary>
    /// True where the map folds space locally (the Jacobian determinant changes
    /// sign or collapses), so a vertex there must not be trusted. The
    /// determinant is reconstructed from three finite-difference columns so
    /// arbitrary maps can be tested.
    /// </summary>
    public bool HasLocalFold(Vec3 p)
    {
        if (Rigid || _s.Intensity == 0)
        {
            return false;
        }
        // The step has an absolute floor of 1e-6, so it never becomes zero for a very small
        // source.
        var step = Math.Max(1e-6, SourceLength * 1e-6);
        // The X column is a one-sided difference taken toward the middle of
        // the source, so the step stays inside it near either end.
        var sign = Coordinate(p) > SourceLength * 0.5 ? -1.0 : 1.0;
        var origin = Apply(p);
        // Each column is a difference quotient along one basis axis. The sign flip keeps the X
        // step inside the source range and also keeps this column's orientation correct.
        var jx = (Apply(p + _basis.X * (step * sign)) - origin) * (1.0 / (step * sign));
        var jy = (Apply(p + _basis.Y * step) - origin) * (1.0 / step);
        var jz = (Apply(p + _basis.Z * step) - origin) * (1.0 / step);
        var determinant = jx.Dot(jy.Cross(jz));
        var scale = jx.Length * jy.Length * jz.Length;
        // A determinant at or below a small fraction of the column-length product counts as a
        // fold, since that means a collapsed or reversed volume.
        return !double.IsFinite(determinant) || determinant <= 1e-8 * scale;
    }
}
