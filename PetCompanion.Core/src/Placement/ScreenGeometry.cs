namespace PetCompanion.Core.Placement;

/// <summary>A point on the desktop, in screen units.</summary>
public readonly record struct ScreenPoint(double X, double Y)
{
    public static ScreenPoint operator +(ScreenPoint a, ScreenPoint b) => new(a.X + b.X, a.Y + b.Y);
}

/// <summary>A width and height in screen units.</summary>
public readonly record struct ScreenSize(double Width, double Height);

/// <summary>An axis-aligned rectangle on the desktop with a top-left origin.</summary>
public readonly record struct ScreenRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public ScreenPoint TopLeft => new(X, Y);
    public ScreenPoint Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>The same rectangle with its top-left corner at <paramref name="topLeft"/>.</summary>
    public ScreenRect MoveTo(ScreenPoint topLeft) => this with { X = topLeft.X, Y = topLeft.Y };

    /// <summary>The area shared with <paramref name="other"/>; zero when they don't overlap.</summary>
    public double OverlapArea(ScreenRect other) =>
        Math.Max(0, Math.Min(Right, other.Right) - Math.Max(X, other.X))
        * Math.Max(0, Math.Min(Bottom, other.Bottom) - Math.Max(Y, other.Y));
}

/// <summary>Keeps a rectangle on the displays' work areas.</summary>
public static class ScreenClamp
{
    /// <summary>
    /// The work area the rectangle is most on; when it overlaps none, the one whose centre is
    /// nearest its centre. The rectangle itself when there are no areas.
    /// </summary>
    public static ScreenRect ChooseArea(ScreenRect rect, IReadOnlyList<ScreenRect> areas)
    {
        if (areas.Count == 0) return rect;
        var best = areas.OrderByDescending(a => a.OverlapArea(rect)).First();
        if (best.OverlapArea(rect) > 0) return best;
        return areas.OrderBy(a => Distance(a.Center, rect.Center)).First();
    }

    /// <summary>The rectangle moved the least distance that puts it wholly inside its work area
    /// (its top-left edge wins when it is larger than the area).</summary>
    public static ScreenRect Clamp(ScreenRect rect, IReadOnlyList<ScreenRect> areas)
    {
        if (areas.Count == 0) return rect;
        var area = ChooseArea(rect, areas);
        var x = Math.Max(area.X, Math.Min(rect.X, area.Right - rect.Width));
        var y = Math.Max(area.Y, Math.Min(rect.Y, area.Bottom - rect.Height));
        return rect.MoveTo(new ScreenPoint(x, y));
    }

    /// <summary>The rectangle, clamped, then pushed to whichever edge of its work area is nearest.</summary>
    public static ScreenRect NearestEdge(ScreenRect rect, IReadOnlyList<ScreenRect> areas)
    {
        var clamped = Clamp(rect, areas);
        if (areas.Count == 0) return clamped;
        var area = ChooseArea(clamped, areas);
        var left = clamped.X - area.X;
        var right = area.Right - clamped.Right;
        var top = clamped.Y - area.Y;
        var bottom = area.Bottom - clamped.Bottom;
        var nearest = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
        if (nearest == left) return clamped with { X = area.X };
        if (nearest == right) return clamped with { X = area.Right - clamped.Width };
        if (nearest == top) return clamped with { Y = area.Y };
        return clamped with { Y = area.Bottom - clamped.Height };
    }

    /// <summary>
    /// Where a pet of <paramref name="size"/> rests: the bottom-right corner of
    /// <paramref name="owner"/>, <paramref name="margin"/> in from each edge, kept on the work areas.
    /// </summary>
    public static ScreenRect Home(ScreenSize size, ScreenRect owner, double margin, IReadOnlyList<ScreenRect> areas) =>
        Clamp(new ScreenRect(owner.Right - margin - size.Width, owner.Bottom - margin - size.Height, size.Width, size.Height), areas);

    private static double Distance(ScreenPoint a, ScreenPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
