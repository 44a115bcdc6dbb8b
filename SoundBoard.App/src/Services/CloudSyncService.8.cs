/*
 * Pulls every active shared playlist from the sharing service, merges local edits into editable
 * ones, uploads the merged result when it differs from the server, and downloads each share's
 * files. The method first checks that every shared playlist belongs to the signed-in account,
 * server and library. It then processes each active share in turn against a baseline stored per
 * share in the state folder. It collects playlists, timelines and new baseline receipts in a
 * SharedSyncResult. It writes no baseline to disk itself: the receipts carry the JSON text keyed
 * by file path.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// The resolve callback settles each merge conflict, and ensureUnchanged runs twice before any
    /// upload. The method returns stagedLibrary's data, or the captured library when it is null,
    /// together with the synchronized shared playlists.
    /// </summary>
    private async Task<SharedSyncResult> SynchronizeSharedPlaylistsAsync(List<Playlist> source, string stateFolder, DmxLibrarySnapshot? stagedLibrary, Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve, Func<Task> ensureUnchanged, CancellationToken ct, IProgress<(string stage, double percent)>? progress)
    {
        var scope = GetSyncScope();
        // Guid.Parse throws if the stored user id is not a valid GUID, so nothing is synchronized
        // in that case.
        var userId = Guid.Parse(_appSettings.AuthUserId); foreach (var playlist in source) PlaylistSharingState.RestoreOwnerAccess(playlist, userId);
        var dir = source;
        var safePlaylists = dir.Where(p => p.Sharing != null).ToList();
        // A single mismatched owner id, email or scope aborts the whole sync before any network
        // request.
        if (safePlaylists.Any(p => p.Sharing!.OwnerId != userId || p.Sharing.OwnerEmail != _appSettings.AuthUserEmail || p.Sharing.OwnerCloudScope != scope)) throw new InvalidOperationException("Shared playlists belong to another account, server or library. Switch back before synchronizing.");
        var shares = await ListSharesAsync(ct);
        // Shares that allow timeline edits are ordered first, so they are processed before
        // read-only ones.
        var active = shares.Where(s => s.Permissions.IsActive).OrderByDescending(s => s.Permissions.CanEditTimelines).ToList();
        var currentLibrary = stagedLibrary ?? new DmxLibraryService(_mediaLibraryService.GetLibraryRoot()).Capture();
        var importedIds = safePlaylists.SelectMany(p => p.Sharing!.TimelineIds).ToHashSet();
        // Imported ids are the timelines named by shared playlists plus those recorded as shared
        // timelines on disk. Every other timeline in the library counts as purely local.
        importedIds.UnionWith(SharedDmxStateStore.Load(_mediaLibraryService.GetLibraryRoot()).Where(s => s.Kind == "timeline").Select(s => s.Id));
        var localTimelineIds = currentLibrary.Timelines.Where(t => !importedIds.Contains(t.Id)).Select(t => t.Id).ToHashSet();
        var result = new SharedSyncResult(new(), new(), new());
        // Maps each shared timeline id to the owner that claimed it first, so that two owners
        // cannot supply the same timeline.
        var sharedTimelineOwners = new Dictionary<Guid, Guid>();
        // Playlists whose invite is no longer active lose all edit rights. They are kept in the
        // result only when their invite has vanished from the share list entirely.
        foreach (var playlist in safePlaylists.Where(p => !active.Any(a => a.Id == p.Sharing!.InviteId)))
        {
            playlist.Sharing = playlist.Sharing! with { IsActive = false, CanEditPlaylist = false, CanEditTimelines = false };
            if (!shares.Any(a => a.Id == playlist.Sharing.InviteId)) result.Playlists.Add(playlist);
            // Timelines used by such a playlist's buttons stay claimed by its owner and are added
            // to the result once.
            foreach (var timeline in currentLibrary.Timelines.Where(t => CloudSyncLibraryProjection.GetReferencedTimelineIds(playlist.Buttons).Contains(t.Id)))
            {
                sharedTimelineOwners[timeline.Id] = playlist.Sharing.OwnerId;
                if (!result.Timelines.Any(t => t.Id == timeline.Id)) result.Timelines.Add(timeline);
            }
        }
        foreach (var share in active)
        {
            ct.ThrowIfCancellationRequested(); Report(progress, "Synchronizing shared playlist: " + share.PlaylistName, 3);
            // The "N" format gives 32 hex digits without hyphens, for example share-0f3a….json,
            // one baseline per share.
            var statePath = Path.Combine(stateFolder, $"share-{share.Id:N}.json");
            var baseline = File.Exists(statePath) ? JsonSerializer.Deserialize<SharedBaseline>(await File.ReadAllTextAsync(statePath, ct)) : null;
            // A baseline saved under another scope or for another share is rejected rather than
            // merged against.
            if (baseline is not null && (baseline.Scope != scope || baseline.Content.Share.Id != share.Id)) throw new InvalidDataException("Invalid shared playlist baseline.");
            using var originalRequest = CreateAuthorizedRequest(HttpMethod.Get, $"sharing/invites/{share.Id}/content");
            using var response = await _httpClient.SendAsync(originalRequest, ct); await EnsureSuccessAsync(response, ct);
            var remote = await response.Content.ReadFromJsonAsync<SharedPlaylistContent>(ct) ?? throw new InvalidDataException("Empty shared playlist response.");
            var remoteSnapshot = SharedSnapshot(remote);
            var local = safePlaylists.SingleOrDefault(p => p.Sharing!.InviteId == share.Id);
            // Any other playlist, shared or not, whose id also appears in this share's content
            // would be overwritten, so the sync stops.
            if (source.Any(p => p.Sharing?.InviteId != share.Id && remoteSnapshot.Playlists.Any(r => r.Id == p.Id))) throw new InvalidDataException(DesktopText.Format("Sharing_PlaylistIdentityCollision", share.PlaylistName));
            foreach (var timeline in remoteSnapshot.DmxLibrary.Timelines.Select(t => t.Id).ToHashSet())
            {
                // A remote timeline may not reuse a local-only timeline id or one already claimed
                // by a different owner.
                if (localTimelineIds.Contains(timeline) || sharedTimelineOwners.TryGetValue(timeline, out var o) && o != share.OwnerId) throw new InvalidDataException("A shared timeline identity conflicts with an existing timeline.");
                sharedTimelineOwners[timeline] = share.OwnerId;
            }
            var next = remoteSnapshot;
            // A three-way merge runs only when a local copy exists and the share permits playlist
            // edits. Otherwise the remote snapshot is taken unchanged.
            if (local is not null && remote.Share.Permissions.CanEditPlaylist)
            {
                // Without a baseline, local and remote changes cannot be told apart, so the sync
                // aborts instead of discarding local edits.
                if (baseline is null) throw new InvalidDataException("The shared sync baseline is missing. Local changes have been preserved.");
                // The copy has sharing cleared so the candidate projects as plain content and the
                // local playlist stays untouched.
                var candidate = CloudSyncService.ClonePlaylists(new[] { local }).Single(); candidate.Sharing = null;
                var baseSnapshot = SharedSnapshot(baseline.Content);
                var pending = new Dictionary<string, (string OldFileId, string Destination)>();
                if (!string.IsNullOrWhiteSpace(candidate.IdleImagePath)) candidate.IdleImagePath = await UploadPathAsync(candidate.IdleImagePath, "image");
                foreach (var button in candidate.Buttons)
                    foreach (var property in new[] { nameof(MediaButton.FilePath), nameof(MediaButton.CoverImagePath), nameof(MediaButton.ActionImagePath) })
                    {
                        // Each of the three path properties is read through reflection. FilePath
                        // is uploaded with the button's media role and the other two as "image".
                        var path = typeof(MediaButton).GetProperty(property)!.GetValue(button) as string;
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            typeof(MediaButton).GetProperty(property)!.SetValue(button, await UploadPathAsync(path, property == nameof(MediaButton.FilePath) ? GetMediaRole(button) : "image"));
                        }
                    }
                // Candidate timelines are projected against the remote timelines, so the local
                // side contributes playlist content only.
                var localLibrary = new DmxLibrarySnapshot(1, next.DmxLibrary.Timelines, new());
                var candidateEntities = CloudSyncLibraryProjection.Project(new[] { candidate }, localLibrary);
                var theirs = CloudSyncLibraryProjection.Project(next.Playlists, next.DmxLibrary);
                // The merge takes its arguments in base, local, remote order.
                var merge = CloudSyncMerge.Merge(CloudSyncLibraryProjection.Project(baseSnapshot.Playlists, baseSnapshot.DmxLibrary), candidateEntities, theirs);
                var entities = merge.Entities.ToDictionary(e => e.Key);
                foreach (var conflict in merge.Conflicts)
                {
                    // Keep-both is disabled because a shared playlist has a single copy. Button
                    // conflicts show the local cover image for context.
                    var choice = await resolve(conflict with { CanKeepBoth = false, LocalContext = new(local.Name, conflict.Key.Kind == CloudSyncEntityKind.Button ? local.Buttons.FirstOrDefault(b => b.Id == conflict.Key.Id)?.CoverImagePath : null), RemoteContext = new(next.Playlists.Single().Name, null) });
                    // Any answer other than Local or Remote abandons the whole sync.
                    if (choice is not (CloudSyncChoice.Local or CloudSyncChoice.Remote)) throw new OperationCanceledException();
                    var replacement = choice == CloudSyncChoice.Local ? conflict.Local : conflict.Remote;
                    entities.Remove(conflict.Key);
                    // A null replacement means that side deleted the entity, so it stays removed.
                    if (replacement is not null) entities[replacement.Key] = replacement;
                }
                var library = CloudSyncLibraryProjection.Rebuild(entities.Values, true);
                next = next with { Playlists = library.Playlists, DmxLibrary = library.Dmx };
                // An upload happens only when the merge result differs from the remote. Example:
                // with 5 entities on each side and all payloads semantically equal, the count
                // check and every payload check pass, and no PUT is sent.
                if (entities.Count != theirs.Count || entities.Values.Any(e => theirs.TryGetValue(e.Key, out var original) ? !SemanticEquals(original.Payload, e.Payload) : !IsDefaultEntity(e)))
                {
                    await ensureUnchanged();
                    // The state is rechecked after the callback. A change here reports an account
                    // switch, while the same change after remapping below cancels.
                    if (scope != GetSyncScope()) throw new InvalidOperationException("Account changed during shared sync.");
                    var uploads = new Dictionary<string, string>();
                    var uploaded = next.Playlists.Single();
                    uploaded.IdleImagePath = await RemapUploadedPathAsync(uploaded.IdleImagePath);
                    foreach (var button in uploaded.Buttons)
                    {
                        // A null FilePath becomes an empty string, while image paths may stay
                        // null.
                        button.FilePath = await RemapUploadedPathAsync(button.FilePath) ?? ""; button.CoverImagePath = await RemapUploadedPathAsync(button.CoverImagePath); button.ActionImagePath = await RemapUploadedPathAsync(button.ActionImagePath);
                    }
                    await ensureUnchanged();
                    if (scope != GetSyncScope()) throw new OperationCanceledException();
                    using var put = CreateAuthorizedRequest(HttpMethod.Put, $"sharing/invites/{share.Id}/content");
                    // The remote snapshot id is sent with the edited playlist, and the remote
                    // timelines are sent back unchanged.
                    put.Content = JsonContent.Create(new SharedPlaylistSaveRequest(
                        remote.SnapshotId,
                        JsonSerializer.SerializeToElement(uploaded),
                        remote.Timelines));
                    using var saved = await _httpClient.SendAsync(put, ct); await EnsureSuccessAsync(saved, ct);
                    var savedContent = await saved.Content.ReadFromJsonAsync<SharedPlaylistContent>(ct) ?? throw new InvalidDataException("Empty shared save response.");
                    // The saved content replaces the remote copy, so the downloads and the new
                    // baseline reflect what the server now holds.
                    remote = savedContent;
                    next = SharedSnapshot(remote);
                }
            }
            // The map from file id to local path ignores case, which the restore step below relies
            // on.
            DmxLibraryService.Validate(next.DmxLibrary); var uploadedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // totalBytes covers each distinct file once, and complete counts bytes already
            // downloaded for progress.
            var distinctFiles = next.Files.DistinctBy(f => f.FileId); var totalBytes = distinctFiles.Sum(f => f.SizeBytes); var complete = 0L;
            foreach (var file in next.Files.DistinctBy(f => f.FileId))
            {
                // Each download is given the bytes completed before it, so progress accumulates
                // across files.
                uploadedFiles[file.FileId] = await DownloadFileAsync(file, file.OriginalFileName, BuildDestinationPath(file), totalBytes, complete, progress, ct, share.Id); complete += file.SizeBytes;
            }
            var playlist = CloudSyncService.ClonePlaylists(next.Playlists).Single(); CloudSyncService.RestoreCloudReferences(new List<Playlist> { playlist }, uploadedFiles);
            // Recording the timeline ids makes later runs treat them as imported rather than
            // local.
            playlist.Sharing = new(share.Id, share.OwnerId, share.OwnerEmail, scope, remote.Share.Permissions.CanEditPlaylist, false, next.DmxLibrary.Timelines.Select(t => t.Id).ToList(), true);
            result.Playlists.Add(playlist);
            // Remote timelines replace any same-id timeline already collected, including those
            // kept for inactive shares.
            foreach (var timeline in next.DmxLibrary.Timelines) { result.Timelines.RemoveAll(t => t.Id == timeline.Id); result.Timelines.Add(timeline); }
            // The new baseline is keyed by its state path and holds the scope, the server content
            // and the file map.
            result.Receipts[statePath] = JsonSerializer.Serialize(new SharedBaseline(scope, remote, uploadedFiles));
        }
        return result;
    }
}
