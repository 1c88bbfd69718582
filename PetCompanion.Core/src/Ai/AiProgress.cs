namespace PetCompanion.Core.Ai;

#region Progress and verification

/// <summary>What one verified download or install step is doing right now.</summary>
public sealed record AiProgress(string Title, long Done, long Total)
{
    /// <summary>0 to 1, and zero while the total is unknown.</summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}

#endregion
