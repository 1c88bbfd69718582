/*
 * Holds the fixed catalog the pet downloads from: the engine archive and three model tiers, each
 * with its address, digest, byte count and license, and each model with its own limits. ForDevice
 * and Pick turn a hardware reading or a user setting into one of these three static instances.
 * Other code compares models by reference to these same fields, so they must not be replaced. Size
 * turns byte counts into the text shown to the user.
 */
namespace PetCompanion.Core.Ai;

/// <summary>
/// The fixed set of models the pet can offer. Every address, size, license, and digest is pinned to an
/// immutable Hugging Face revision and an official llama.cpp release: nothing here resolves through a
/// mutable branch or a "latest" tag, so what a given pet downloads cannot change underneath it.
/// </summary>
public static class AiCatalog
{
    /// <summary>One gigabyte, 2^30 bytes.</summary>
    public const long Gigabyte = 1024L * 1024 * 1024;

    /// <summary>The minimum memory for a device that can run a brain at all: 7.5 GB.</summary>
    public const long MinimumMemory = 8053063680;

    /// <summary>
    /// The engine is a Windows x64 Vulkan zip of llama.cpp. It is separate from the models and is
    /// shared by all three.
    /// </summary>
    public static readonly AiDownload Engine = new(
        Title: "Pixy's AI engine (llama.cpp b11856)",
        FileName: "llama-b11856-bin-win-vulkan-x64.zip",
        Uri: "https://github.com/ggml-org/llama.cpp/releases/download/b11856/llama-b11856-bin-win-vulkan-x64.zip",
        Sha256: "09e9640df272f20dfe5d0dcc97294c44804d6a6a7dd6ef76c0030bd04fb6f4f0",
        Bytes: 36_970_834,
        License: "MIT");

    /// <summary>
    /// The smallest tier lowers every limit below AiModel's defaults: 8,192 tokens against 16,384,
    /// and 256 reply tokens against 450. It sets no Vision, so it runs without pictures.
    /// </summary>
    public static readonly AiModel Tiny = new(
        Id: "qwen2.5-0.5b",
        Title: "Tiny brain (Qwen2.5 0.5B)",
        File: new AiDownload(
            Title: "Qwen2.5 0.5B Instruct",
            FileName: "qwen2.5-0.5b-instruct-q4_k_m.gguf",
            Uri: "https://huggingface.co/Qwen/Qwen2.5-0.5B-Instruct-GGUF/resolve/9217f5db79a29953eb74d5343926648285ec7e67/qwen2.5-0.5b-instruct-q4_k_m.gguf",
            Sha256: "74a4da8c9fdbcd15bd1f6d01d621410d31c6fc00986f5eb687824e7b93d7a9db",
            Bytes: 491_400_032,
            License: "Apache 2.0"),
        Description: "Lowest memory use; basic answers, weaker reasoning and tool selection.")
    {
        ContextTokens = 8_192,
        ContextCharacters = 18_000,
        ToolResultCharacters = 8_000,
        ReplyTokens = 256
    };

    /// <summary>
    /// Keeps AiModel's default limits and adds a vision projector as a second download, so the full
    /// download is the model file plus the projector.
    /// </summary>
    public static readonly AiModel Small = new(
        Id: "gemma-4-e2b",
        Title: "Small brain (Gemma 4 E2B)",
        File: new AiDownload(
            Title: "Gemma 4 E2B",
            FileName: "gemma-4-E2B_q4_0-it.gguf",
            Uri: "https://huggingface.co/google/gemma-4-E2B-it-qat-q4_0-gguf/resolve/675cff42a74c774d6cb76f76d8eacb49b48c9b93/gemma-4-E2B_q4_0-it.gguf",
            Sha256: "fa401b55b07ee70a54c6dae3903c783a6e65064312529ea57175cb5f8dec6634",
            Bytes: 3_349_516_256,
            License: "Apache 2.0"),
        Description: "Fast and light; fine on laptops with 8 GB of memory.")
    {
        Vision = new AiDownload(
            Title: "Gemma 4 E2B vision",
            FileName: "gemma-4-E2B-it-mmproj.gguf",
            Uri: "https://huggingface.co/google/gemma-4-E2B-it-qat-q4_0-gguf/resolve/675cff42a74c774d6cb76f76d8eacb49b48c9b93/gemma-4-E2B-it-mmproj.gguf",
            Sha256: "021059cce659fe7f9170d5599761d7bbaf644b798dab9503aca30dc43e6beb14",
            Bytes: 986_833_664,
            License: "Apache 2.0")
    };

    /// <summary>
    /// Same shape as Small but with a larger file. AiModelPolicy treats this instance as the only
    /// one with Complex capacity.
    /// </summary>
    public static readonly AiModel Large = new(
        Id: "gemma-4-e4b",
        Title: "Large brain (Gemma 4 E4B)",
        File: new AiDownload(
            Title: "Gemma 4 E4B",
            FileName: "gemma-4-E4B_q4_0-it.gguf",
            Uri: "https://huggingface.co/google/gemma-4-E4B-it-qat-q4_0-gguf/resolve/4b4a2c1d584be7264f87aac328a1bc739ce81b6c/gemma-4-E4B_q4_0-it.gguf",
            Sha256: "676c35070db6dbe52f93e9c864ee0fba4eddea94b9c875d9cb10daff453fbaee",
            Bytes: 5_154_941_280,
            License: "Apache 2.0"),
        Description: "Smarter answers; wants a graphics card or 16 GB of memory.")
    {
        Vision = new AiDownload(
            Title: "Gemma 4 E4B vision",
            FileName: "gemma-4-E4B-it-mmproj.gguf",
            Uri: "https://huggingface.co/google/gemma-4-E4B-it-qat-q4_0-gguf/resolve/4b4a2c1d584be7264f87aac328a1bc739ce81b6c/gemma-4-E4B-it-mmproj.gguf",
            Sha256: "7498a37cb619e55f2fcf87eb931f56e99389ed6d432e4c5c66110694c0d65578",
            Bytes: 991_552_256,
            License: "Apache 2.0")
    };

    /// <summary>
    /// Checks the thresholds from the largest tier down, so the first one that matches wins.
    /// </summary>
    public static AiModel ForDevice(HardwareInfo hardware)
    {
        // The thresholds work in whole bytes: 31 * Gigabyte / 2 is exactly 15.5 GB. A machine with
        // 16 GB of RAM, or one with a 6 GB graphics card, gets Large.
        if (hardware.GpuMemoryBytes >= 6 * Gigabyte || hardware.MemoryBytes >= 31 * Gigabyte / 2)
        {
            return Large;
        }
        // A memory reading of 0 means the amount is unknown, and it gets Small rather than Tiny. A
        // 12 GB machine with no large graphics card passes the 11.5 GB line and lands here.
        if (hardware.MemoryBytes == 0 || hardware.MemoryBytes >= 23 * Gigabyte / 2)
        {
            return Small;
        }
        // For example, 8 GB of RAM with 2 GB of graphics memory matches neither branch and ends
        // here.
        return Tiny;
    }

    /// <summary>The model a setting names, Auto resolving to what this machine can manage.</summary>
    public static AiModel Pick(SmartModelChoice choice, HardwareInfo hardware) => choice switch
    {
        SmartModelChoice.Tiny => Tiny,
        SmartModelChoice.Small => Small,
        SmartModelChoice.Large => Large,
        _ => hardware.GpuMemoryBytes >= 6 * Gigabyte || hardware.MemoryBytes >= 31 * Gigabyte / 2 ? Large : Small
    };

    /// <summary>
    /// Anything under 1 GB shows as whole MB and anything larger as GB with one decimal, formatted
    /// in the current culture. For example, 491,400,032 bytes gives "469 MB" and 3,349,516,256
    /// bytes gives "3.1 GB".
    /// </summary>
    public static string Size(long bytes) => bytes < Gigabyte
        ? $"{bytes / (1024.0 * 1024):0} MB"
        : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
}
