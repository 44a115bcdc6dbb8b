using System.Text.Json;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>Merge rules for signed-in backup folders.</summary>
public static class SharedBackupRestore
{
    /// <summary>
    /// Matches by id only, so an imported playlist whose id is not already present yields null.
    /// </summary>
    public static Playlist? FindTarget(IEnumerable<Playlist> current, Playlist imported) =>
        current.FirstOrDefault(p => p.Id == imported.Id);

    /// <summary>
    /// Collects playlist ids shared to this user by someone else within the given scope; a missing
    /// folder gives an empty set, and a file lacking any expected property throws.
    /// </summary>
    public static HashSet<Guid> ReadReceivedIds(string folder, string scope, Guid userId)
    {
        var ids = new HashSet<Guid>();
        if (!Directory.Exists(folder))
            return ids;
        foreach (var file in Directory.EnumerateFiles(folder, "share-*.json"))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            if (root.GetProperty("Scope").GetString() != scope)
                continue;
            var share = root.GetProperty("Content").GetProperty("Share");
            if (share.GetProperty("RecipientUserId").GetGuid() != userId ||
                share.GetProperty("OwnerId").GetGuid() == userId)
                continue;
            ids.Add(share.GetProperty("PlaylistId").GetGuid());
        }
        return ids;
    }

    /// <summary>
    /// Drops imported playlists that are currently received from another owner or were received
    /// before, so a restore never creates a duplicate of someone else's share. With no signed-in
    /// user every shared playlist counts as received.
    /// </summary>
    public static void ExcludeReceivedPlaylists(
        SboardImportResult result, IEnumerable<Playlist> current, Guid? userId,
        IReadOnlySet<Guid>? previouslyReceived = null)
    {
        var received = current.Where(p => p.Sharing is not null &&
            (userId is null || p.Sharing.OwnerId != userId)).ToList();
        // Iterates a snapshot because matching entries are removed from the live list.
        foreach (var imported in result.Playlists.ToList())
        {
            if (!received.Any(p => p.Id == imported.Id) &&
                previouslyReceived?.Contains(imported.Id) != true)
                continue;
            result.Playlists.Remove(imported);
            result.Warnings.Add(DesktopText.Format("Restore_SharedPlaylistSkipped", imported.Name));
        }
    }
}
