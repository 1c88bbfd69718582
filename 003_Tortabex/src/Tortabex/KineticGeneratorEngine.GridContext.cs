namespace Tortabex;

public static partial class KineticGeneratorEngine
{
    /// <summary>A rectangular cell lattice: origin, cell size and the optional corner jitter that GridPoint reads.</summary>
    private struct GridContext
    {
        public CornerJitter jitter;
        public double cw, ch, uMin, vMin;
    }
}
