namespace PetCompanion.Core.Ai;

/// <summary>
/// One reply of the pet's cloud link. A chat reply carries the answer and its accounting
/// (<see cref="Content"/>, tokens, the Pixels charged); a character build carries the glTF it
/// produced (<see cref="Url"/>, its digest, size and mesh counts). Whatever a reply does not
/// carry stays empty.
/// </summary>
public sealed record PetCloudResult(string Url, string? Sha256, string Name, int Vertices, int Triangles, int Bytes, int? CreditsLeft)
{
    /// <summary>A chat reply with nothing of a character build.</summary>
    public PetCloudResult() : this("", null, "", 0, 0, 0, null) { }

    public string Content { get; init; } = "";
    public string FinishReason { get; init; } = "";
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public int PixelsCharged { get; init; }
}

/// <summary>
/// A refusal from the cloud, with the user's next step. <see cref="Status"/> is the HTTP status
/// (0 when the service could not be reached); <see cref="Reason"/> is the service's own reason.
/// </summary>
public sealed class PetCloudException : Exception
{
    public PetCloudException(string reason, string nextStep, int status) : base(reason)
    {
        Reason = reason;
        NextStep = nextStep;
        Status = status;
    }

    public string Reason { get; }
    public string NextStep { get; }
    public int Status { get; }

    public bool NeedsSignIn => Status == 401;
    public bool NeedsPixels => Status == 402;
    public bool ServiceUnavailable => Status is 0 or 502 or 503 or 504;
}
