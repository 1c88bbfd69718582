namespace Tortabex.Tools.Scale
{
    /// <summary>
    /// The point of an element's bounding box that scaling keeps in place.
    /// </summary>
    public enum ScaleOrigin
    {
        Centre,
        Base,
        Corner
    }
}
