/*
 * Keeps a per-account list of pending cloud deletions in a JSON file under account-libraries,
 * named by a 64-hex-digit scope. Record adds or refreshes intents, Acknowledge drops applied ones,
 * and Read loads and checks the file; all three take one static lock shared by every instance.
 */
using System.IO;

namespace SoundBoard.App.Services;

public sealed class CloudDeletionJournal
{
    /// <summary>
    /// Static, so journals for all scopes share one lock; Record and Acknowledge call Read while
    /// holding it, which works because C# locks are reentrant.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _path;
    private CloudDeletionJournal(string root, string scope)
    {
        // Checking the scope before it goes into Path.Combine means only a 64-character hex name
        // becomes the file name.
        if (scope.Length != 64 || !scope.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid deletion journal scope.");
        _path = Path.Combine(root, "account-libraries", scope + ".deletions.json");
    }
    public static CloudDeletionJournal ForAccount(string root, string server, string userId) => new(root, AccountLibraryStore.Scope(server, userId));
    public static CloudDeletionJournal? ForActiveLibrary(string root)
    {
        var pointer = Path.Combine(root, "account-libraries", "active.json");
        if (!File.Exists(pointer)) return null;
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(pointer));
        // GetProperty throws when active.json has no Scope property; the constructor then checks
        // the value.
        return new CloudDeletionJournal(root, document.RootElement.GetProperty("Scope").GetString()!);
    }
    public List<CloudDeletionIntent> Read()
    {
        lock (Gate)
        {
            // A missing file means nothing is pending.
            if (!File.Exists(_path)) return [];
            var document = System.Text.Json.JsonSerializer.Deserialize<Document>(File.ReadAllText(_path));
            // One bad entry rejects the whole file: wrong version, no list, an empty id, an
            // undefined kind, or two entries with the same key.
            if (document is not { Version: 1, Entries: not null } || document.Entries.Any(e => e.Key.Id == Guid.Empty
                    || e.OperationId == Guid.Empty || !Enum.IsDefined(e.Key.Kind)) || document.Entries.Select(e => e.Key).Distinct().Count() != document.Entries.Count)
                throw new InvalidDataException("Invalid deletion journal.");
            return document.Entries;
        }
    }
    private void Save(List<CloudDeletionIntent> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        DmxTimelineStore.Save(_path, System.Text.Json.JsonSerializer.Serialize(new Document(1, entries)));
    }
    public void Record(IEnumerable<CloudSyncEntityKey> keys)
    {
        lock (Gate)
        {
            var entries = Read().ToDictionary(e => e.Key);
            foreach (var key in keys.Distinct())
            {
                if (key.Id == Guid.Empty || !Enum.IsDefined(key.Kind)) throw new ArgumentException(nameof(keys));
                // A key that is already pending gets a new intent with a fresh OperationId.
                entries[key] = new CloudDeletionIntent(key, Guid.NewGuid());
            }
            Save([.. entries.Values]);
        }
    }
    public void Acknowledge(IEnumerable<CloudDeletionIntent> applied)
    {
        lock (Gate)
        {
            var handled = applied.ToHashSet();
            // Returns early so an empty acknowledgement neither reads nor rewrites the file.
            if (handled.Count == 0) return;
            var entries = Read();
            entries.RemoveAll(handled.Contains);
            Save(entries);
        }
    }
    private sealed record Document(int Version, List<CloudDeletionIntent> Entries);
}
