/*
 * Keeps playlists received through sharing out of a backup restore. ReadReceivedIds scans saved
 * share files for playlists that someone else shared with the user. ExcludeReceivedPlaylists then
 * removes from an import result every playlist that is either currently held as a received share
 * or listed in that set, adding a warning for each one removed.
 */
using System.Linq;
using System.Text.Json;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public static class SharedBackupRestore
{
    /// <summary>
    /// Matches by Id only, and returns null when no current playlist has the imported Id.
    /// </summary>
    public static Playlist? FindTarget(IEnumerable<Playlist> current, Playlist imported) =>
        current.FirstOrDefault(p => p.Id == imported.Id);

    public static HashSet<Guid> ReadReceivedIds(string folder, string scope, Guid userId)
    {
        var ids = new HashSet<Guid>();
        // A missing folder yields an empty set rather than an error.
        if (!Directory.Exists(folder)) return ids;
        foreach (var path in Directory.EnumerateFiles(folder, "share-*.json"))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // Only share files in the requested scope count; the rest are skipped.
            if (root.GetProperty("Scope").GetString() != scope) continue;
            var share = root.GetProperty("Content").GetProperty("Share");
            // Keeps shares addressed to this user by another owner, because a share the user owns
            // is not a received one.
            if (share.GetProperty("RecipientUserId").GetGuid() != userId ||
                share.GetProperty("OwnerId").GetGuid() == userId) continue;
            ids.Add(share.GetProperty("PlaylistId").GetGuid());
        }
        return ids;
    }

    public static void ExcludeReceivedPlaylists(SboardImportResult result, IEnumerable<Playlist> current, Guid? userId,
        IReadOnlySet<Guid>? previouslyReceived = null)
    {
        var retained = current.Where(p => p.Sharing is not null && p.Sharing.OwnerId != userId).ToList();
        // Loops over a copy so that removing from result.Playlists inside the loop is allowed.
        foreach (var imported in result!.Playlists.ToList())
        {
            var currentReceived = retained.Any(p => p.Id == imported.Id);
            // The != true test treats a null set as "not previously received".
            if (!currentReceived && previouslyReceived?.Contains(imported.Id) != true) continue;
            result.Playlists.Remove(imported);
            result.Warnings.Add(DesktopText.Format("Restore_SharedPlaylistSkipped", imported.Name));
        }
    }
}
