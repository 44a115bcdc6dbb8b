/*
 * Enriches button conflicts with context and adopts incoming shared playlist copies during cloud
 * sync. AddButtonContextAsync adds local and remote context only to button conflicts.
 * AdoptSharedCopiesAsync matches incoming shares to the given playlists and asks resolve for one
 * choice per match. It then writes a backup between two ensureUnchanged checks, converts the
 * chosen playlists and recomputes the DMX snapshot from the adopted owners' timelines and
 * profiles. The result carries that snapshot, the converted keys and a map from playlist id to
 * share id.
 */
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.Auth;

#pragma warning disable CS1591
namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    private async Task<CloudSyncConflict> AddButtonContextAsync(
        CloudSyncConflict conflict,
        CloudLibrarySnapshot local,
        CloudLibrarySnapshot remote,
        List<Models.Playlist> localPlaylists,
        CancellationToken ct)
    {
        // Other kinds pass through unchanged; both sides below read the same local playlist list,
        // and the boolean marks which side is built.
        if (conflict.Key.Kind != CloudSyncEntityKind.Button)
            return conflict;

        // The record copy gets both contexts, built one after the other.
        return conflict with
        {
            LocalContext = await BuildConflictContextAsync(conflict.Local, local, true, localPlaylists, ct),
            RemoteContext = await BuildConflictContextAsync(conflict.Remote, remote, false, localPlaylists, ct),
        };
    }

    /// <summary>
    /// Asks the caller to resolve each incoming shared copy found in source, backs up the library
    /// before changing anything, then converts the chosen playlists and rebuilds the DMX snapshot.
    /// Any answer other than Local or Remote aborts the whole adoption by throwing
    /// OperationCanceledException.
    /// </summary>
    private async Task<CopyAdoptionResult> AdoptSharedCopiesAsync(
        List<Models.Playlist> source,
        Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve,
        Func<Task> ensureUnchanged,
        IProgress<SboardProgress>? progress,
        CancellationToken ct)
    {
        var libraryRoot = _mediaLibraryService.GetLibraryRoot();
        // Captured before any change; this snapshot is returned as is when nothing is adopted.
        var dmxSnapshot = new DmxLibraryService(libraryRoot).Capture();
        var convertedKeys = new HashSet<CloudSyncEntityKey>();
        var shareIdsByPlaylistId = new Dictionary<Guid, Guid>();
        // Guid.Parse throws FormatException if AuthUserId is not a GUID.
        var user = Guid.Parse(_appSettings.AuthUserId);
        // Owner access is restored on every playlist, even when no share matches later.
        foreach (var playlist in source)
            PlaylistSharingState.RestoreOwnerAccess(playlist, user);

        var shares = await ListSharesAsync(ct);
        var choices = new List<(Models.Playlist Playlist, CloudSyncChoice Choice)>();
        foreach (var share in shares.Where(s => IsIncomingShare(s, user)))
        {
            // SingleOrDefault throws if two playlists match the same share.
            var playlist = source.SingleOrDefault(p => MatchesShare(p, share));
            if (playlist is null)
                continue;

            ct.ThrowIfCancellationRequested();
            var provenance = playlist.Provenance;
            // Both owner id and server must agree; the server comparison ignores a trailing slash
            // and letter case, so "Api/" equals "api".
            var sameOwner = provenance?.OwnerId == share.OwnerId
                && string.Equals(provenance.Server?.TrimEnd('/'), _appSettings.AuthApiBaseUrl.TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase);
            var conflict = new CloudSyncConflict(
                new CloudSyncEntityKey(CloudSyncEntityKind.Playlist, playlist.Id), null, null, null)
            {
                Adoption = new SharedCopyAdoption(playlist.Name, share.OwnerEmail, sameOwner),
            };
            var choice = await resolve(conflict);
            if (choice is not (CloudSyncChoice.Local or CloudSyncChoice.Remote))
                throw new OperationCanceledException();

            choices.Add((playlist, choice));
            // Add throws if two shares resolve to the same playlist id.
            shareIdsByPlaylistId.Add(playlist.Id, share.Id);
        }

        // With no choices, no backup is written and no playlist is converted.
        if (choices.Count == 0)
            return new CopyAdoptionResult(dmxSnapshot, convertedKeys, shareIdsByPlaylistId);

        await ensureUnchanged();
        var backupDirectory = Path.Combine(libraryRoot, "backups");
        Directory.CreateDirectory(backupDirectory);
        // The name joins a UTC timestamp and a fresh GUID, so two backups in the same second get
        // different files.
        await new SboardService(_mediaLibraryService, _appSettings).ExportAsync(
            Path.Combine(backupDirectory,
                $"before-shared-adoption-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.sboard"),
            source, progress);
        await ensureUnchanged();

        var bundles = await ReadDmxBundlesAsync(ct);
        // Only owners of shares the user chose to adopt contribute DMX entities.
        var owners = shares.Where(s => IsAdoptedShare(s, choices)).Select(s => s.OwnerId).ToHashSet();
        var sharedEntities = bundles.Where(b => IsFromOwner(b, owners)).SelectMany(b => b.Entities).ToList();

        foreach (var (playlist, choice) in choices)
            SharedCopyConversion.ConvertPlaylist(source, playlist, choice, convertedKeys);

        // Timeline and profile ids are passed as separate sets, together with the converted keys
        // and the saved shared DMX state.
        dmxSnapshot = SharedCopyConversion.PreserveDependencies(
            source,
            dmxSnapshot,
            sharedEntities.Where(e => e.Kind == "timeline").Select(e => e.Id).ToHashSet(),
            sharedEntities.Where(e => e.Kind == "profile").Select(e => e.Id).ToHashSet(),
            convertedKeys,
            SharedDmxStateStore.Load(libraryRoot));
        DmxLibraryService.Validate(dmxSnapshot);
        return new CopyAdoptionResult(dmxSnapshot, convertedKeys, shareIdsByPlaylistId);
    }
}
