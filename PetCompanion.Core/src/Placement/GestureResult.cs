namespace PetCompanion.Core.Placement
{
    /// <summary>What the gesture reducer reports back: whether release ended a drag.</summary>
    public enum GestureResult { None, Click, DragEnded }
}
