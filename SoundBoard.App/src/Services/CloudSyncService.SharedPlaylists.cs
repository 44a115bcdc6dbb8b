/*
 * Brings playlists that other accounts have shared with the current user into line with the
 * server. Local shared playlists whose share is no longer accepted are first made read-only. Each
 * accepted share is then fetched. If the user may edit it, the share is three-way merged with
 * local edits against a stored baseline and written back when the merge changed anything. Its
 * media is then downloaded. Playlists, timelines and new baseline receipt texts are gathered in a
 * SharedSyncResult for the caller. A timeline-owner map shared by both loops rejects timeline ids
 * claimed by two owners.
 */
using Microsoft.Extensions.DependencyInjection;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    private async Task<SharedSyncResult> SyncSharedPlaylistsAsync(List<Playlist> source, DmxLibrarySnapshot? stagedLibrary, string stateFolder, IProgress<SboardProgress>? progress, Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve, Func<Task> ensureUnchanged, CancellationToken ct)
    {
        var scope = GetSyncScope();
        // Guid.Parse throws a FormatException if the stored user id is empty or not a GUID, before
        // any network call.
        var userId = Guid.Parse(_appSettings.AuthUserId);
        // Runs over every playlist, not only shared ones, before the Sharing-based filter below
        // reads them.
        foreach (var playlist in source) PlaylistSharingState.RestoreOwnerAccess(playlist, userId);
        var sharedSource = source.Where(p => p.Sharing is not null).ToList();
        // One shared playlist from a different scope aborts the whole sync before any share is
        // listed or fetched.
        if (sharedSource.Any(p => p.Sharing!.Scope != scope)) throw new InvalidOperationException("Shared playlists belong to another account, server or library. Switch back before synchronizing.");
        var shares = await ListSharesAsync(ct);
        // Only accepted shares owned by someone else count. Sorting descending on a bool puts
        // shares with timeline-edit permission first, so they claim timeline ids in timelineOwners
        // before read-only shares do.
        var active = shares.Where(s => s.OwnerId != userId && s.Status == "accepted").OrderByDescending(s => s.Permissions.CanEditTimelines).ToList();
        var staged = stagedLibrary ?? new DmxLibraryService(_mediaLibraryService.GetLibraryRoot()).Capture();
        // A timeline counts as shared if any shared playlist lists it or the shared DMX state
        // store records it as a timeline. Every other staged timeline is the user's own and must
        // not collide with a remote one.
        var sharedTimelineIds = sharedSource.SelectMany(p => p.Sharing!.TimelineIds).ToHashSet(); sharedTimelineIds.UnionWith(SharedDmxStateStore.Load(_mediaLibraryService.GetLibraryRoot()).Where(s => s.Kind == "timeline").Select(s => s.Id));
        var localTimelineIds = staged.Timelines.Where(t => !sharedTimelineIds.Contains(t.Id)).Select(t => t.Id).ToHashSet();
        var result = new SharedSyncResult(new(), new(), new());
        var timelineOwners = new Dictionary<Guid, Guid>();
        // Handles shared playlists with no accepted share matching both playlist id and owner.
        // Their timeline owners are recorded before any remote timeline is checked.
        foreach (var playlist in sharedSource.Where(p => active.All(s => s.Id != p.Sharing!.PlaylistId || s.OwnerId != p.Sharing.OwnerId)))
        {
            playlist.Sharing = playlist.Sharing! with { IsActive = false, CanEditPlaylist = false, CanEditTimelines = false };
            // The playlist is kept only when the server no longer lists its share at all; only a
            // kept playlist keeps its timelines.
            var kept = !shares.Any(s => s.OwnerId == playlist.Sharing.OwnerId && s.Id == playlist.Sharing.PlaylistId && s.OwnerId != userId);
            if (kept) result.Playlists.Add(playlist);
            // Owners are recorded even when the playlist is dropped, so a different owner's share
            // reusing one of these timeline ids still fails below.
            foreach (var timeline in staged.Timelines.Where(t => playlist.Sharing.TimelineIds.Contains(t.Id)))
            {
                timelineOwners[timeline.Id] = playlist.Sharing.OwnerId;
                if (kept && result.Timelines.All(t => t.Id != timeline.Id)) result.Timelines.Add(timeline);
            }
        }
        foreach (var share in active)
        {
            ct.ThrowIfCancellationRequested();
            Report(progress, $"Synchronizing shared playlist: {share.PlaylistName}", 3);
            // The "N" format writes the share id as 32 hex digits without hyphens, giving one
            // receipt file per share.
            var receipt = Path.Combine(stateFolder, $"share-{share.Id:N}.json");
            var baseline = File.Exists(receipt) ? JsonSerializer.Deserialize<SharedBaseline>(await File.ReadAllTextAsync(receipt, ct)) : null;
            // A baseline from another scope or share is refused rather than merged against.
            if (baseline is not null && (baseline.Scope != scope || baseline.Content.Share.Id != share.Id)) throw new InvalidDataException("Invalid shared playlist baseline.");
            using var request = CreateAuthorizedRequest(HttpMethod.Get, $"sharing/invites/{share.Id}/content");
            using var response = await _httpClient.SendAsync(request, ct);
            await EnsureSuccessAsync(response, ct);
            var content = await response.Content.ReadFromJsonAsync<SharedPlaylistContent>(ct) ?? throw new InvalidDataException("Empty shared playlist response.");
            var remote = SharedSnapshot(content);
            var local = sharedSource.SingleOrDefault(p => p.Sharing!.PlaylistId == share.Id && p.Sharing.OwnerId == share.OwnerId);
            // Another playlist already using the shared playlist's id would be ambiguous after
            // import, so the sync stops.
            if (source.Any(p => p.Id == share.PlaylistId && !ReferenceEquals(p, local))) throw new InvalidDataException(DesktopText.Format("Sharing_PlaylistIdentityCollision", share.PlaylistName));
            foreach (var id in remote.DmxLibrary.Timelines.Select(t => t.Id).ToHashSet())
            {
                // Rejects remote timelines that reuse a purely local timeline id or one already
                // owned by a different owner.
                if (localTimelineIds.Contains(id) || timelineOwners.TryGetValue(id, out var previous) && previous != share.OwnerId) throw new InvalidDataException("A shared timeline identity conflicts with an existing timeline.");
                timelineOwners[id] = share.OwnerId;
            }
            CloudLibrarySnapshot synced = remote;
            if (local is not null && content.Share.Permissions.CanEditPlaylist)
            {
                // Without a baseline there is nothing to merge against, so the sync stops instead
                // of overwriting local edits with the remote copy.
                if (baseline is null) throw new InvalidDataException("The shared sync baseline is missing. Local changes have been preserved.");
                var localClone = ClonePlaylists([local]).Single(); localClone.Sharing = null;
                var baselineSnapshot = SharedSnapshot(baseline.Content);
                foreach (var button in localClone.Buttons)
                {
                    foreach (var name in new[] { nameof(MediaButton.FilePath), nameof(MediaButton.CoverImagePath), nameof(MediaButton.ActionImagePath) })
                    {
                        // Every non-empty media path must be a file the baseline recorded, matched
                        // case-insensitively, and must still hash to the baseline's SHA-256. It is
                        // then turned back into a cloud reference. Any new or changed file stops
                        // the sync.
                        var prop = typeof(MediaButton).GetProperty(name); var value = prop!.GetValue(button) as string; if (string.IsNullOrWhiteSpace(value)) continue;
                        var file = baseline.LocalFiles.FirstOrDefault(f => string.Equals(f.Value, value, StringComparison.OrdinalIgnoreCase));
                        if (file.Key is null || !File.Exists(value) || !string.Equals(await CalculateSha256Async(value, ct), baselineSnapshot.Files.First(f => f.FileId == file.Key).Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"{local.Name}: new or replaced media must currently be uploaded by the owner. Local changes were not discarded.");
                        prop.SetValue(button, CloudPathPrefix + file.Key);
                    }
                }
                // The local side is projected against the remote timelines with an empty third
                // list, so timeline content always comes from the server.
                var staging = new DmxLibrarySnapshot(1, synced.DmxLibrary.Timelines, new()); var localEntities = CloudSyncLibraryProjection.Project([localClone], staging);
                var baseEntities = CloudSyncLibraryProjection.Project(baselineSnapshot.Playlists, baselineSnapshot.DmxLibrary);
                var theirs = CloudSyncLibraryProjection.Project(synced.Playlists, synced.DmxLibrary); var merge = CloudSyncMerge.Merge(baseEntities, localEntities, theirs); var entities = merge.Entities.ToDictionary(e => e.Key);
                foreach (var conflict in merge.Conflicts)
                {
                    // Keeping both copies is disabled. The local context shows the button's cover
                    // image when the conflict is about a button.
                    var chosen = await resolve(conflict with { CanKeepBoth = false, LocalContext = new(local.Name, conflict.Key.Kind == CloudSyncEntityKind.Button ? local.Buttons.FirstOrDefault(b => b.Id == conflict.Key.Id)?.CoverImagePath : null), RemoteContext = new(remote.Playlists.Single().Name, null) });
                    // Any answer other than Local or Remote, such as dismissing the prompt,
                    // cancels the whole sync.
                    if (chosen is not (CloudSyncChoice.Local or CloudSyncChoice.Remote)) throw new OperationCanceledException();
                    // A null revision means the chosen side deleted the entity, so its key is only
                    // removed.
                    var rev = chosen == CloudSyncChoice.Local ? conflict.Local : conflict.Remote; entities.Remove(conflict.Key); if (rev is not null) entities[rev.Key] = rev;
                }
                var rebuilt = CloudSyncLibraryProjection.Rebuild(entities.Values, true);
                // Uploads only when the merged entities differ from the remote ones in count or
                // any payload. Before the PUT, ensureUnchanged runs and the scope is checked
                // again, and the body carries the snapshot id that came with the fetched content.
                // The server's reply then replaces both content and synced, so downloads and the
                // new baseline follow what was saved.
                synced = remote with { Playlists = rebuilt.Playlists, DmxLibrary = rebuilt.Dmx }; if (entities.Count != theirs.Count || entities.Values.Any(e => !theirs.Any(r => r.Key == e.Key && Same(r.Payload, e.Payload)))) { await ensureUnchanged(); if (scope != GetSyncScope()) throw new InvalidOperationException("Account changed during shared sync."); using var save = CreateAuthorizedRequest(HttpMethod.Put, $"sharing/invites/{share.Id}/content"); save.Content = JsonContent.Create(new SharedPlaylistSaveRequest(content.SnapshotId, JsonSerializer.SerializeToElement(synced.Playlists.Single()), JsonSerializer.SerializeToElement(synced.DmxLibrary.Timelines))); using var saveResponse = await _httpClient.SendAsync(save, ct); await EnsureSuccessAsync(saveResponse, ct); var saved = await saveResponse.Content.ReadFromJsonAsync<SharedPlaylistContent>(ct) ?? throw new InvalidDataException("Empty shared save response."); content = saved; synced = SharedSnapshot(saved); }
            }
            DmxLibraryService.Validate(synced.DmxLibrary);
            var references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Files shared by several buttons are counted once. For example, 3 MB and 5 MB files
            // give 8 MB, and the second download reports progress starting from 3 MB.
            var totalBytes = synced.Files.DistinctBy(f => f.FileId).Sum(f => f.SizeBytes);
            long completedBytes = 0;
            foreach (var file in synced.Files.DistinctBy(f => f.FileId))
            {
                // references maps each cloud file id to the local path it was downloaded to.
                references[file.FileId] = await DownloadFileAsync(file, file.OriginalFileName, BuildDestinationPath(file), totalBytes, completedBytes, progress, ct, share.Id);
                completedBytes += file.SizeBytes;
            }
            var playlist = CloudSyncService.ClonePlaylists(synced.Playlists).Single(); RestoreCloudReferences([playlist], references);
            // Timeline ids and the edit permission come from the final content, which is the saved
            // copy if an upload happened.
            playlist.Sharing = new(share.Id, share.OwnerId, share.OwnerEmail, scope, content.Share.Permissions.CanEditPlaylist, false, synced.DmxLibrary.Timelines.Select(t => t.Id).ToList(), true);
            result.Playlists.Add(playlist);
            // A later share replaces any timeline with the same id, including ones kept by the
            // first loop.
            foreach (var timeline in RestoreTimelineReferences(synced.DmxLibrary, references).Timelines) { result.Timelines.RemoveAll(t => t.Id == timeline.Id); result.Timelines.Add(timeline); }
            // Stores the scope, the final content and the id-to-path references as the baseline
            // the next run for this share merges against.
            result.Receipts[receipt] = JsonSerializer.Serialize(new SharedBaseline(scope, content, references));
        }
        return result;
    }
}
