namespace Tortabex.Tools.Scale
{
    /// <summary>
    /// The point that scaling keeps in place. The first three are the Scale window's origin
    /// combo in item order (element centroid, element box centre, shared selection box centre);
    /// Centre and BoxCentre both take the element's bounding-box centre, SelectionCentre the
    /// centre of the box around every element of the run.
    /// </summary>
    public enum ScaleOrigin
    {
        Centre,
        BoxCentre,
        SelectionCentre,
        Base,
        Corner
    }
}
