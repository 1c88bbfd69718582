using System.Text.Json;

namespace PetCompanion.Core.Chat;

/// <summary>One prior message. Append-only, so these accumulate.</summary>
public sealed record SavedChatMessage(DateTimeOffset At, string Role, string Text);

/// <summary>
/// The whole chat as one file. Version 1. On disk as-is — UTF-8, no BOM — so a user can open
/// it in a text editor.
/// <c>Append</c> rewrites the file rather than adding lines, which is slower but keeps it
/// human-readable end to end.
/// </summary>
public sealed class SavedChat
{
    public int Version { get; set; } = 1;
    public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string Title { get; set; } = "New chat";
    public List<SavedChatMessage> Messages { get; set; } = new();
}

/// <summary>Everything the start screen renders, one pass over the directory.</summary>
public sealed record ChatHistoryItem(Guid Id, string Title, DateTimeOffset UpdatedAt, int MessageCount)
{
    /// <summary>"12 Jul, 14:03 · Why won't it walk? (8)".</summary>
    public string Label => $"{UpdatedAt.ToLocalTime():g} · {Title} ({MessageCount})";
}

/// <summary>
/// What the start screen needs: the readable chats, and how many files we could not read.
/// One enumeration serves both jobs.
/// </summary>
public sealed record ChatHistoryIndex(IReadOnlyList<ChatHistoryItem> Chats, int UnreadableFiles);

/// <summary>
/// Records transcripts across restarts, one chat per file under
/// <c>%LOCALAPPDATA%\Pixy\pet-chat\history\{id:N}.json</c>, readable by any app.
///
/// Writes are atomic (temp file, then move).
///
/// It reads and writes a model, so it is testable against a temp directory.
/// </summary>
public sealed class ChatHistoryStore
{
    /// <summary>One chat is a few KB; 64 MB is far past any real history, well under any
    /// amount of memory.</summary>
    private const long MaxFileBytes = 64 * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Tortabex", "pet-chat", "history");

    public string DirectoryPath { get; }
    public ChatHistoryStore(string? directory = null) => DirectoryPath = directory ?? DefaultDirectory;

    private string PathFor(Guid id) => Path.Combine(DirectoryPath, $"{id:N}.json");

    public SavedChat? Load(Guid id)
    {
        var file = PathFor(id);
        // The size check comes before the read, so an oversized file is refused without loading it
        // into memory. A missing file throws here as well.
        if (new FileInfo(file).Length > MaxFileBytes) throw new InvalidDataException("History file is too large.");
        var chat = JsonSerializer.Deserialize<SavedChat>(File.ReadAllText(file), JsonOptions);
        // Any Role outside "user", "assistant" and "divider", a null message or a null Text
        // rejects the whole file, so one bad entry hides the entire chat rather than dropping that
        // message.
        if (chat is null || chat.Version != 1 || chat.Id != id
            || chat.Title is null || chat.Messages is null
            // Each message decides how it renders by comparing Role to "user" — so a saved file
            // naming any other role would show its own words as the assistant's. Text can be
            // null because JSON omits it or says null ({"text":null}).
            || chat.Messages.Any(m => m is null || m.Text is null
                || m.Role is not ("user" or "assistant" or "divider")))
            throw new InvalidDataException("Unrecognized chat history format.");
        return chat;
    }

    /// <summary>
    /// Newest first. Also returns how many <c>*.json</c> files could not be read at all, so
    /// history does not quietly vanish.
    /// </summary>
    public ChatHistoryIndex List()
    {
        if (!Directory.Exists(DirectoryPath))
            return new ChatHistoryIndex(Array.Empty<ChatHistoryItem>(), 0);
        var items = new List<ChatHistoryItem>();
        var unreadable = 0;
        foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*.json"))
        {
            // Not named "{id:N}.json" — somebody else's file.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id)) { unreadable++; continue; }
            try
            {
                var chat = Load(id)!;
                items.Add(new ChatHistoryItem(id, chat.Title, chat.UpdatedAt, chat.Messages.Count));
            }
            catch { unreadable++; }   // corrupt or not ours — leave its bytes exactly as we found them
        }
        // Ordering by Id as well gives a stable order when two chats share an UpdatedAt.
        return new ChatHistoryIndex(items.OrderByDescending(i => i.UpdatedAt).ThenBy(i => i.Id).ToArray(), unreadable);
    }

    public void Delete(Guid id)
    {
        var file = PathFor(id);
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// Creates the file on first call, rewrites it on every one. Not transactional across turns —
    /// a crash mid-call loses that turn.
    /// </summary>
    public void Append(Guid id, IReadOnlyList<SavedChatMessage> messages)
    {
        // An empty batch returns before anything runs, so the directory is not created, the file
        // is not touched and UpdatedAt does not move.
        if (messages.Count == 0) return;
        Directory.CreateDirectory(DirectoryPath);
        var path = PathFor(id);

        SavedChat chat;
        if (!File.Exists(path))
        {
            // CreatedAt comes from the first message's timestamp, not from the clock, so it
            // matches the transcript.
            chat = new SavedChat { Id = id, CreatedAt = messages[0].At };
        }
        else
        {
            // An existing file that does not parse — an editor's half-finished save, or
            // filesystem corruption — is not ours to overwrite. Propagate instead of replacing
            // somebody's bytes with a one-message chat.
            chat = Load(id)!;
        }

        // The title is set at most once, from the first user message to arrive, and any later call
        // leaves it alone. A chat holding only dividers or assistant replies keeps "New chat".
        if (!chat.Messages.Any(m => m.Role == "user"))
        {
            var first = messages.FirstOrDefault(m => m.Role == "user");
            if (first is not null)
            {
                // Whitespace is collapsed so a pasted log does not become a title full of newlines.
                var folded = string.Join(' ', first.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                // Titles keep at most 80 characters plus an ellipsis. A folded text of 120
                // characters becomes 80 characters and "…", while one of exactly 80 stays whole.
                chat.Title = folded.Length <= 80 ? folded : folded[..80] + "…";
            }
        }
        chat.Messages.AddRange(messages);
        // UpdatedAt is the last appended message's time, which is the key List sorts by.
        chat.UpdatedAt = messages[^1].At;

        // Serialize first, so a chat that will not fit the cap is refused before anything is
        // written — and then written atomically, so a crash mid-write cannot leave a truncated file.
        var json = JsonSerializer.SerializeToUtf8Bytes(chat, JsonOptions);
        if (json.Length > MaxFileBytes) throw new InvalidDataException("History file is too large.");
        // The random suffix gives each call its own temp name, and FileMode.CreateNew fails rather
        // than reuse a leftover file.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(json);
                // Flushing to disk before the move means the rename never exposes a file whose
                // bytes are still only in cache.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists. It remains only when the
            // write or move threw, so this check removes the partial file in that case.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Folds a transcript entry's structure back into the text it was rendered from,
    /// so a resumed chat reads the same as it did the first time.</summary>
    public static SavedChatMessage DisplayMessage(ChatEntry entry)
    {
        // The entry text and reply text are joined with no separator between them. Each later part
        // of the reply starts on its own line, and steps are numbered from 1.
        var sb = new System.Text.StringBuilder(entry.Text);
        var r = entry.Reply;
        if (r is not null)
        {
            sb.Append(r.Text);
            if (!string.IsNullOrEmpty(r.StepsTitle)) sb.AppendLine().Append(r.StepsTitle);
            for (var i = 0; i < r.Steps.Count; i++) sb.AppendLine().Append($"{i + 1}. {r.Steps[i]}");
            if (!string.IsNullOrEmpty(r.Footer)) sb.AppendLine().Append(r.Footer);
            foreach (var t in r.Tools) sb.AppendLine().Append($"{t.Name} — {t.Where}. {t.Why}");
        }
        return new SavedChatMessage(DateTimeOffset.UtcNow,
            entry.IsDivider ? "divider" : entry.FromUser ? "user" : "assistant",
            entry.FromUser ? sb.ToString() : ResponseStyle.Plain(sb.ToString()));
    }
}
