using System.Diagnostics;

namespace PetCompanion.Core.Ai;

/// <summary>
/// Turns a recorded utterance into text with the installed whisper.cpp command-line engine.
/// Without the installed speech pack, or when the engine fails, the transcript is empty.
/// </summary>
public sealed class SpeechToText
{
    private readonly AiStore _store;

    public SpeechToText(AiStore store) => _store = store;

    public async Task<string> TranscribeAsync(string wavPath, CancellationToken cancel)
    {
        if (!_store.SpeechInstalled || !File.Exists(wavPath)) return "";
        var start = new ProcessStartInfo(_store.WhisperPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _store.SpeechDirectory,
        };
        // -nt leaves out the timestamps; -l auto lets the model detect the spoken language.
        foreach (var argument in new[] { "-m", _store.SpeechModelPath, "-f", wavPath, "-nt", "-l", "auto" })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        if (process == null) return "";
        var output = process.StandardOutput.ReadToEndAsync(cancel);
        var errors = process.StandardError.ReadToEndAsync(cancel);
        try
        {
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        await errors.ConfigureAwait(false);
        var text = await output.ConfigureAwait(false);
        return process.ExitCode == 0 ? string.Join(" ", text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim())).Trim() : "";
    }
}
