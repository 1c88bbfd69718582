namespace PetCompanion.Core.Ai;

/// One downloadable artefact, with its expected SHA-256 hash and size.
public sealed record AiDownload(string Title, string FileName, string Uri, string Sha256, long Bytes, string License);
