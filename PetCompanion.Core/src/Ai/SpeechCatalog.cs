namespace PetCompanion.Core.Ai;

/// <summary>
/// What the pet downloads to hear spoken commands: the whisper.cpp command-line engine and its
/// multilingual speech model. Their SHA-256 digests and sizes are not pinned in this build, and
/// <see cref="AiStore"/> verifies every download against them, so no download verifies and
/// hearing stays uninstalled until they are.
/// </summary>
public static class SpeechCatalog
{
    public static readonly AiDownload Engine = new(
        Title: "Pixy's hearing (whisper.cpp)",
        FileName: "whisper-bin-x64.zip",
        Uri: "https://github.com/ggml-org/whisper.cpp/releases/download/v1.7.6/whisper-bin-x64.zip",
        Sha256: "",
        Bytes: 0,
        License: "MIT");

    public static readonly AiDownload Model = new(
        Title: "Whisper base speech model",
        FileName: "ggml-base-q5_1.bin",
        Uri: "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base-q5_1.bin",
        Sha256: "",
        Bytes: 0,
        License: "MIT");
}
