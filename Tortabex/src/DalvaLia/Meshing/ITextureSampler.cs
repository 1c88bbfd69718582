namespace DalvaLia.Meshing
{
    /// <summary>Colour lookup at a texture coordinate (channels 0..1).</summary>
    public interface ITextureSampler
    {
        void Sample(double u, double v, out double r, out double g, out double b, out double a);
    }
}
