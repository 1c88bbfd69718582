using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// The press–move–release reducer behind the character: a press that never travels past the
/// threshold is a click, one that does becomes a drag. Pure screen arithmetic in device pixels,
/// so the window only feeds it points.
/// </summary>
public sealed class DragGesture
{
    private readonly double _threshold;
    private ScreenPoint _pressedAt;
    private ScreenPoint _last;

    public DragGesture(double threshold) => _threshold = threshold;

    /// <summary>True between a press and its release or cancel.</summary>
    public bool IsPressed { get; private set; }

    /// <summary>True once the held pointer has travelled past the threshold.</summary>
    public bool IsDragging { get; private set; }

    public void Press(ScreenPoint point)
    {
        IsPressed = true;
        IsDragging = false;
        _pressedAt = point;
        _last = point;
    }

    /// <summary>
    /// The offset to move the character by, or null while nothing moves: not pressed, or still
    /// inside the threshold. The move that crosses the threshold reports the whole way from the
    /// press point, so the character catches up with the pointer.
    /// </summary>
    public ScreenPoint? Move(ScreenPoint point)
    {
        if (!IsPressed) return null;
        if (!IsDragging)
        {
            var dx = point.X - _pressedAt.X;
            var dy = point.Y - _pressedAt.Y;
            if (Math.Abs(dx) < _threshold && Math.Abs(dy) < _threshold) return null;
            IsDragging = true;
        }

        var delta = new ScreenPoint(point.X - _last.X, point.Y - _last.Y);
        _last = point;
        return delta;
    }

    /// <summary>Ends the press: a drag reports <see cref="GestureResult.DragEnded"/>, a press that never moved a click.</summary>
    public GestureResult Release(ScreenPoint point)
    {
        if (!IsPressed) return GestureResult.None;
        var result = IsDragging ? GestureResult.DragEnded : GestureResult.Click;
        Cancel();
        return result;
    }

    /// <summary>Forgets the press without a result, as when mouse capture is lost.</summary>
    public void Cancel()
    {
        IsPressed = false;
        IsDragging = false;
    }
}
