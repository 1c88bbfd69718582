using System.Collections.Generic;
using System.Linq;

namespace Tortabex.Animation
{
    /// <summary>One machinable piece: its centre in feet, its sizes in millimetres and its
    /// outline in millimetres in the panel's u/v.</summary>
    public sealed class FabPiece
    {
        /// <summary>
        /// Index, Type, Centre, sizes and outline describe one piece; Centre is in feet,
        /// sizes and Outline in millimetres.
        /// </summary>
        public int Index;
        public string Type;
        public Vec3 Centre;         // feet
        public double LengthMm, WidthMm, ThicknessMm;
        public List<List<(double U, double V)>> Outline;   // millimetres in the panel's u/v
        public double AreaM2, VolumeM3, OpenAreaPercent;
    }

    /// <summary>
    /// Groups pieces of one type, keeping a single representative piece and the number of pieces of
    /// that type.
    /// </summary>
    public sealed class FabPieceType
    {
        public string Name;
        public FabPiece Representative;
        public int Count;
    }

    /// <summary>A material and its typical density in kg/m3.</summary>
    public sealed class FabMaterial
    {
        public string Name;
        public double DensityKgM3;

        /// <summary>
        /// Densities are in kg/m3, so mass is VolumeM3 times density; 0.01 m3 of aluminium gives 27
        /// kg.
        /// </summary>
        public static readonly FabMaterial[] All =
        {
            new FabMaterial { Name = AnimationPlayer.MaterialAluminium, DensityKgM3 = 2700 },
            new FabMaterial { Name = AnimationPlayer.MaterialMildSteel, DensityKgM3 = 7850 },
            new FabMaterial { Name = AnimationPlayer.MaterialStainlessSteel, DensityKgM3 = 8000 },
            new FabMaterial { Name = AnimationPlayer.MaterialSteel, DensityKgM3 = 7850 },
            new FabMaterial { Name = AnimationPlayer.MaterialTimber, DensityKgM3 = 500 },
            new FabMaterial { Name = AnimationPlayer.MaterialConcrete, DensityKgM3 = 2400 },
            new FabMaterial { Name = AnimationPlayer.MaterialFoam, DensityKgM3 = 550 },
            new FabMaterial { Name = AnimationPlayer.MaterialCarbon, DensityKgM3 = 1400 },
            new FabMaterial { Name = AnimationPlayer.MaterialAramid, DensityKgM3 = 1200 },
            new FabMaterial { Name = FabricationAnimator.MaterialGlassFibre, DensityKgM3 = 2600 },
        };
    }

    /// <summary>Fabrication output: the pieces, their grouping by type, and totals for the
    /// animation panel's summary line and the export rows.</summary>
    public sealed class FabResult
    {
        public string Title;
        public double ToleranceMm;
        public List<FabPiece> Pieces = new List<FabPiece>();
        public List<FabPieceType> Types = new List<FabPieceType>();
        /// <summary>
        /// Totals are worked out again on every read, and both are 0 when there are no pieces.
        /// </summary>
        public double TotalAreaM2 => Pieces.Sum(p => p.AreaM2);
        public double TotalVolumeM3 => Pieces.Sum(p => p.VolumeM3);
    }
}
