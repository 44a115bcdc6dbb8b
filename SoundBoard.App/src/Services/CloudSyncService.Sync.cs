/*
 * Runs one manual three-way merge between the personal library and the cloud, with a gate that
 * lets only one such sync run at a time. It checks that the server supports merge sync, then reads
 * the deletion journal and the local baseline. It adopts shared copies and syncs DMX shares and
 * shared playlists. The local, cloud and baseline libraries are then projected into entities and
 * merged, and the caller's resolve callback decides each conflict. The merged library is rebuilt,
 * its files are downloaded, the snapshot is saved to the cloud, and the caller's apply callback
 * then replaces local data. ensureUnchanged is awaited at checkpoints, the scope is rechecked, and
 * any failure after the cloud save is wrapped to say the revision was saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// The method never inspects anything returned by ensureUnchanged; it only awaits it, so
    /// stopping the sync at a checkpoint depends on that delegate throwing.
    /// </summary>
    public async Task<CloudBackupResult> SyncAsync(IReadOnlyList<Playlist> playlists, Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve, Func<Task> ensureUnchanged, Func<CloudSyncLibrary, Task> apply, IProgress<SboardProgress>? progress, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a wait cancelled here never reaches the finally and
        // never releases a slot it did not take.
        await _manualSyncGate.WaitAsync(cancellationToken);
        // Set to true only after SaveSnapshotAsync returns; the catch filter below uses it to tell
        // failures before and after the cloud commit apart.
        var committedRevision = false;
        try
        {
            // Captured once and compared after each ensureUnchanged checkpoint, so a change of
            // account or library midway aborts the sync.
            var scope = GetSyncScope();
            using var status = CreateAuthorizedRequest(HttpMethod.Get, "sync/status");
            using var statusResponse = await _httpClient.SendAsync(status, cancellationToken);
            await EnsureSuccessAsync(statusResponse, cancellationToken);
            var syncStatus = await statusResponse.Content.ReadFromJsonAsync<SyncStatusResponse>(cancellationToken);
            // A null status or a false or missing SupportsMergeSync both lead to the same error.
            if (syncStatus?.SupportsMergeSync != true)
            {
                throw new InvalidOperationException(DesktopText.Get("UI_Update_the_cloud_API_before_fd97ce4a"));
            }
            if (!syncStatus.CanSync)
            {
                throw new InvalidOperationException(syncStatus.Message ?? DesktopText.Get("UI_Cloud_sync_is_unavailable_84789c70"));
            }
            // This per-scope folder holds baseline.json and pending.json, keeping each account's
            // and library's sync state separate.
            var syncStateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard", "cloud-sync", scope);
            Directory.CreateDirectory(syncStateRoot);
            var deletionJournal = CloudDeletionJournal.ForAccount(_mediaLibraryService.GetLibraryRoot(), _appSettings.AuthApiBaseUrl, _appSettings.AuthUserId);
            var deletions = deletionJournal.Read();
            var localOriginalPlaylists = ClonePlaylists(playlists);
            await ensureUnchanged();
            if (scope != GetSyncScope())
            {
                throw new InvalidOperationException(DesktopText.Get("UI_The_account_or_library_changed_997434bf"));
            }
            // Guid.Parse throws a FormatException if AuthUserId is not a GUID.
            SharedDmxStateStore.RestoreOwnerAccess(_mediaLibraryService.GetLibraryRoot(), Guid.Parse(_appSettings.AuthUserId));
            // Adoption runs first because its Dmx result feeds both the DMX share sync and the
            // shared playlist sync.
            var adoption = await AdoptSharedCopiesAsync(localOriginalPlaylists, resolve, ensureUnchanged, progress, cancellationToken);
            var sharedDmx = await SynchronizeDmxSharesAsync(syncStateRoot, resolve, ensureUnchanged, cancellationToken, adoption.Dmx);
            var shared = await SyncSharedPlaylistsAsync(localOriginalPlaylists, adoption.Dmx, syncStateRoot, progress, resolve, ensureUnchanged, cancellationToken);
            // Each imported copy adopted as a share must come back as a shared playlist with the
            // expected share id. Otherwise the sync stops rather than merge a copy that is not yet linked.
            if (adoption.ExpectedShares.Any(pair => shared.Playlists.All(p => p.Id != pair.Key || p.Sharing?.PlaylistId != pair.Value)))
            {
                throw new OperationCanceledException();
            }
            // With no baseline file the merge has no ancestor and runs as a first sync.
            var baselinePath = Path.Combine(syncStateRoot, "baseline.json");
            SyncBaseline? baseline = null;
            if (File.Exists(baselinePath))
            {
                var baselineJson = await File.ReadAllTextAsync(baselinePath, cancellationToken);
                baseline = JsonSerializer.Deserialize<SyncBaseline>(baselineJson);
                // A baseline with another version or scope is rejected rather than used as the
                // ancestor of the wrong library.
                if (baseline?.Version != 1 || baseline.Scope != scope)
                {
                    throw new InvalidDataException(DesktopText.Get("UI_Invalid_local_sync_baseline_It_f0a22655"));
                }
            }

            Report(progress, DesktopText.Get("UI_Reading_cloud_changes_2798e6fe"), 2);
            SyncSnapshotResponse? latest = null;
            using var latestRequest = CreateAuthorizedRequest(HttpMethod.Get, "sync/snapshots/latest");
            using var latestResponse = await _httpClient.SendAsync(latestRequest, cancellationToken);
            // A 404 means the cloud has no snapshot yet, so latest stays null; any other failing
            // status throws.
            if (latestResponse.StatusCode != HttpStatusCode.NotFound)
            {
                await EnsureSuccessAsync(latestResponse, cancellationToken);
                latest = await latestResponse.Content.ReadFromJsonAsync<SyncSnapshotResponse>(cancellationToken) ?? throw new InvalidDataException(DesktopText.Get("UI_Empty_cloud_response_2cd6393f"));
            }
            // A local baseline with no cloud snapshot means the snapshot it was based on is gone,
            // so the merge stops instead of treating the cloud as empty.
            if (latest is null && baseline is not null)
            {
                throw new InvalidOperationException(DesktopText.Get("UI_The_cloud_snapshot_used_by_e69b23ae"));
            }
            var remoteSnapshot = latest is null ? null : JsonSerializer.Deserialize<CloudLibrarySnapshot>(latest.SnapshotJson, JsonOptions);
            if (latest is not null && remoteSnapshot is null)
            {
                throw new InvalidDataException(DesktopText.Get("UI_The_cloud_library_is_empty_ddd058e2"));
            }
            if (remoteSnapshot is not null && remoteSnapshot.FormatVersion != SnapshotFormatVersion)
            {
                throw new InvalidDataException(DesktopText.Get("UI_Unsupported_cloud_library_format_8774bc22"));
            }

            // Only unshared playlists are checked for missing media, because shared playlists come
            // from the shared sync above.
            var localPlaylists = localOriginalPlaylists.Where(p => p.Sharing is null).ToList();
            foreach (var button in localPlaylists.SelectMany(p => p.Buttons))
            {
                foreach (var localPath in new[] { button.FilePath, button.CoverImagePath, button.ActionImagePath })
                {
                    if (!string.IsNullOrWhiteSpace(localPath) && !File.Exists(localPath))
                    {
                        throw new InvalidOperationException(DesktopText.Format("UI_Missing_local_file_for_0_919fb180", button.Label, Path.GetFileName(localPath)));
                    }
                }
            }

            var prepared = await PrepareLibraryAsync(localOriginalPlaylists, progress, cancellationToken, adoption.Dmx);
            var projectionSource = prepared.Snapshot;
            var local = CloudSyncLibraryProjection.Project(projectionSource.Playlists, projectionSource.DmxLibrary);
            var remote = remoteSnapshot is null ? [] : CloudSyncLibraryProjection.Project(remoteSnapshot.Playlists, remoteSnapshot.DmxLibrary);
            var ancestor = baseline is null ? null : CloudSyncLibraryProjection.Project(baseline.Snapshot.Playlists, baseline.Snapshot.DmxLibrary);
            // Entities owned by DMX shares are dropped from the cloud and ancestor sides so the
            // personal merge cannot change or delete them. Shared entities are added back after
            // the conflicts are resolved.
            remote.RemoveAll(e => sharedDmx.IsShared(e.Key));
            ancestor?.RemoveAll(e => sharedDmx.IsShared(e.Key));
            // This is true when every playlist has no buttons, and also when there are no
            // playlists at all.
            var localLibraryEmpty = projectionSource.Playlists.All(p => p.Buttons.Count == 0);
            // Keys from the deletion journal and ids retired by adoption go in as one set of
            // deletions.
            var merged = CloudSyncMerge.MergePersonal(ancestor, local, remote, localLibraryEmpty, deletions.Select(d => d.Key).Concat(adoption.Retired).ToHashSet());
            CloudSyncMerge.EnsureNoWholeLibraryRemoval(local, merged);
            // ToDictionary throws if the merge returned two entities with the same key.
            var entities = merged.Entities.ToDictionary(e => e.Key);
            foreach (var conflict in merged.Conflicts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var choice = await resolve(await AddButtonContextAsync(conflict, projectionSource, remoteSnapshot, localPlaylists, cancellationToken));
                if (choice == CloudSyncChoice.Cancel)
                {
                    throw new OperationCanceledException(DesktopText.Get("UI_Sync_cancelled_The_cloud_snapshot_a287ff19"));
                }
                // Local and KeepBoth both take the local side. If the chosen side is null, the
                // dictionary keeps whatever the merge already put under that key.
                var selected = choice == CloudSyncChoice.Remote ? conflict.Remote : conflict.Local;
                if (selected is not null)
                {
                    entities[selected.Key] = selected;
                }
                // KeepBoth is valid only for a button present on both sides. The local button
                // stays as chosen above, and the remote payload is added again under a fresh id.
                // Its label is the remote description followed by the localized cloud-copy suffix.
                if (choice == CloudSyncChoice.KeepBoth)
                {
                    if (conflict.Key.Kind != CloudSyncEntityKind.Button || conflict.Local is null || conflict.Remote is null)
                    {
                        throw new InvalidOperationException(DesktopText.Get("UI_Keep_both_is_available_for_f8ad1dd0"));
                    }
                    var node = JsonNode.Parse(conflict.Remote.Payload.GetRawText())!.AsObject();
                    var copyId = Guid.NewGuid();
                    node["Button"]!["Id"] = copyId.ToString();
                    node["Button"]!["Label"] = DesktopText.Concat(CloudSyncLibraryProjection.Describe(conflict.Remote), DesktopText.Get("UI_cloud_copy_e908918a"));
                    var copyKey = new CloudSyncEntityKey(CloudSyncEntityKind.Button, copyId);
                    entities[copyKey] = new(copyKey, JsonSerializer.SerializeToElement(node));
                }
            }

            // Every button payload must carry a GUID PlaylistId; GetProperty or GetGuid throws
            // otherwise.
            var ownerPlaylistIds = entities.Values.Where(e => e.Key.Kind == CloudSyncEntityKind.Button).Select(e => e.Payload.GetProperty("PlaylistId").GetGuid()).Distinct().ToList();
            foreach (var owner in ownerPlaylistIds)
            {
                var key = new CloudSyncEntityKey(CloudSyncEntityKind.Playlist, owner);
                if (entities.ContainsKey(key))
                {
                    continue;
                }
                // A button whose owning playlist was not kept by the merge raises a playlist
                // conflict built from all three sides.
                var conflict = new CloudSyncConflict(key, ancestor?.FirstOrDefault(e => e.Key == key), local.FirstOrDefault(e => e.Key == key), remote.FirstOrDefault(e => e.Key == key));
                var choice = await resolve(conflict);
                // Here only Local or Remote is accepted; Cancel and KeepBoth both end the sync.
                if (choice is not CloudSyncChoice.Local and not CloudSyncChoice.Remote)
                {
                    throw new OperationCanceledException();
                }
                var winner = choice == CloudSyncChoice.Local ? conflict.Local : conflict.Remote;
                if (winner is not null)
                {
                    entities[key] = winner;
                }
                else
                {
                    // A playlist decision can choose an absent side, for example a remote-only playlist being
                    // rejected locally. Carry that absence into its buttons.
                    foreach (var orphan in entities.Values.Where(e => e.Key.Kind == CloudSyncEntityKind.Button && e.Payload.GetProperty("PlaylistId").GetGuid() == owner).ToList())
                    {
                        entities.Remove(orphan.Key);
                    }
                }
            }
            // Shared DMX entities are added after the owner checks, so they overwrite any personal
            // entity with the same key.
            foreach (var shareEntity in CloudSyncLibraryProjection.Project([], sharedDmx.Library))
            {
                entities[shareEntity.Key] = shareEntity;
            }

            var sharedPlaylistKeys = shared.Playlists.Select(p => new CloudSyncEntityKey(CloudSyncEntityKind.Playlist, p.Id)).ToHashSet();
            await CloudSyncDependencies.ResolveAsync(entities, ancestor, local, remote, resolve, cancellationToken, sharedPlaylistKeys);
            var rebuilt = CloudSyncLibraryProjection.Rebuild(entities.Values, true);
            // Reference pool for the next lookups, in order local, then cloud, then baseline.
            // FirstOrDefault picks the first match by FileId, so a local reference wins over the
            // others.
            var fileRefs = projectionSource.Files.Concat(remoteSnapshot?.Files ?? new List<CloudLibraryFileRef>()).Concat(baseline?.Snapshot.Files ?? new List<CloudLibraryFileRef>()).ToList();

            var uploadFileRefs = new List<CloudLibraryFileRef>();
            foreach (var button in rebuilt.Playlists.SelectMany(p => p.Buttons))
            {
                foreach (var propertyName in new[] { "FilePath", "CoverImagePath", "ActionImagePath" })
                {
                    // Reads the three media properties by name through reflection; renaming one on
                    // MediaButton makes the null-forgiving GetProperty fail at run time.
                    var path = (string?)typeof(MediaButton).GetProperty(propertyName)!.GetValue(button);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }
                    // Every non-empty button path in the rebuilt library must already be a cloud
                    // file id; any other path stops the sync.
                    if (!TryReadCloudFileId(path, out var fileId))
                    {
                        throw new InvalidDataException(DesktopText.Get("UI_Cloud_contains_a_non_portable_6f34ac70"));
                    }
                    var fileRef = fileRefs.FirstOrDefault(f => f.FileId == fileId) ?? throw new InvalidDataException(DesktopText.Get("UI_Missing_cloud_file_reference_b36775ad"));
                    // One reference is added for each use, re-stamped with its owning button and
                    // property. A file used by two buttons therefore appears twice, with the same
                    // FileId.
                    uploadFileRefs.Add(fileRef with { ButtonId = button.Id, PropertyName = propertyName });
                }
            }
            // Timeline videos and playlist idle images are stamped with their owner's id.
            foreach (var (ownerId, mediaPath, propertyName) in rebuilt.Dmx.Timelines.Select(e => (e.Id, e.Timeline.ReferenceVideoPath, "ReferenceVideoPath"))
                .Concat(rebuilt.Playlists.Select(p => (p.Id, p.IdleImagePath, "IdleImagePath"))))
            {
                // Unlike button media, a timeline video or idle image path that is not a cloud
                // file id is skipped without error.
                if (TryReadCloudFileId(mediaPath, out var mediaId))
                {
                    var fileRef = fileRefs.FirstOrDefault(f => f.FileId == mediaId) ?? throw new InvalidDataException(DesktopText.Get("UI_Missing_cloud_file_reference_b36775ad"));
                    uploadFileRefs.Add(fileRef with { ButtonId = ownerId, PropertyName = propertyName });
                }
            }
            var committedSnapshot = new CloudLibrarySnapshot(SnapshotFormatVersion, DateTime.UtcNow, rebuilt.Playlists, uploadFileRefs, rebuilt.Dmx);
            // A JSON round trip gives a separate object graph, so the local paths written by the
            // restore steps below do not reach committedSnapshot.
            var restoredSnapshot = JsonSerializer.Deserialize<CloudLibrarySnapshot>(JsonSerializer.Serialize(committedSnapshot))!;

            var localFileIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var restorableRefs = uploadFileRefs.GroupBy(f => f.FileId);
            // Each file id is counted once. For example, two references to file A of 10 bytes and
            // one to file B of 5 bytes give 15.
            long restorableBytes = restorableRefs.Sum(g => g.First().SizeBytes);
            long restoredBytes = 0;
            foreach (var fileRef in uploadFileRefs.DistinctBy(f => f.FileId))
            {
                // Each distinct file is downloaded once, and restoredBytes is passed first so
                // progress counts only earlier files.
                localFileIds[fileRef.FileId] = await DownloadFileAsync(fileRef, fileRef.OriginalFileName, BuildDestinationPath(fileRef), restorableBytes, restoredBytes, progress, cancellationToken);
                restoredBytes += fileRef.SizeBytes;
            }
            RestoreCloudReferences(restoredSnapshot.Playlists, localFileIds);
            var restoredDmx = RestoreTimelineReferences(restoredSnapshot.DmxLibrary, localFileIds);
            // Second checkpoint, after the slow downloads and before anything is committed.
            await ensureUnchanged();
            if (scope != GetSyncScope())
            {
                throw new InvalidOperationException(DesktopText.Get("UI_The_account_or_library_changed_997434bf"));
            }
            cancellationToken.ThrowIfCancellationRequested();

            var combinedPlaylists = restoredSnapshot.Playlists.Concat(shared.Playlists).ToList();
            var sharedTimelineIds = sharedDmx.Library.Timelines.Select(timeline => timeline.Id).ToHashSet();
            var sharedProfileIds = sharedDmx.Library.Profiles.Select(profile => profile.Id).ToHashSet();
            // Personal and shared-playlist timelines are kept except those with a shared DMX id,
            // then the shared DMX versions are appended. Profiles follow the same rule, so the
            // share's copy wins.
            var dmxForApply = restoredDmx with
            {
                Timelines = restoredDmx.Timelines.Concat(shared.Timelines).Where(timeline => !sharedTimelineIds.Contains(timeline.Id)).Concat(sharedDmx.Library.Timelines).ToList(),
                Profiles = restoredDmx.Profiles.Where(profile => !sharedProfileIds.Contains(profile.Id)).Concat(sharedDmx.Library.Profiles).ToList()
            };
            // The snapshot sent to the cloud leaves out shared DMX timelines and profiles, so the
            // personal revision does not store share-owned data.
            committedSnapshot = committedSnapshot with
            {
                DmxLibrary = committedSnapshot.DmxLibrary with
                {
                    Timelines = committedSnapshot.DmxLibrary.Timelines.Where(timeline => !sharedTimelineIds.Contains(timeline.Id)).ToList(),
                    Profiles = committedSnapshot.DmxLibrary.Profiles.Where(profile => !sharedProfileIds.Contains(profile.Id)).ToList()
                }
            };
            // A playlist id or button id present in both the personal and shared sets stops the
            // sync before anything is saved or applied.
            if (combinedPlaylists.Select(p => p.Id).Distinct().Count() != combinedPlaylists.Count
                || combinedPlaylists.SelectMany(p => p.Buttons).Select(b => b.Id).Distinct().Count() != combinedPlaylists.Sum(p => p.Buttons.Count))
            {
                throw new InvalidDataException("Shared and personal library identities conflict. Local data was not replaced.");
            }

            DmxLibraryService.Validate(dmxForApply);
            Report(progress, DesktopText.Get("UI_Committing_merged_library_b5db22ab"), 94);
            // The id of the snapshot read above is passed with the save, so the new revision is
            // tied to the cloud state this merge started from.
            var saved = await SaveSnapshotAsync(committedSnapshot, uploadFileRefs, cancellationToken, latest?.Id ?? Guid.Empty.ToString());
            committedRevision = true;
            var baselineSnapshot = new SyncBaseline(1, scope, saved.Id, committedSnapshot);
            // pending.json records the committed baseline before apply runs. It is deleted only at
            // the very end, so it remains if apply or any later step fails.
            DmxTimelineStore.Save(Path.Combine(syncStateRoot, "pending.json"), JsonSerializer.Serialize(baselineSnapshot));
            await ensureUnchanged();
            // Apply gets personal and shared playlists together, along with the merged DMX library
            // and the shared DMX state.
            await apply(new CloudSyncLibrary(combinedPlaylists, dmxForApply, sharedDmx.State));
            // Share receipts are written only after apply has accepted the merged library.
            foreach (var receipt in shared.Receipts)
            {
                DmxTimelineStore.Save(receipt.Key, receipt.Value);
            }
            // The new baseline holds the saved id and the committed snapshot, and becomes the
            // ancestor of the next sync.
            DmxTimelineStore.Save(baselinePath, JsonSerializer.Serialize(baselineSnapshot));
            // Journal entries are acknowledged only after the baseline that reflects them is
            // stored.
            deletionJournal.Acknowledge(deletions);
            File.Delete(Path.Combine(syncStateRoot, "pending.json"));
            Report(progress, DesktopText.Get("UI_Cloud_sync_complete_fed077a6"), 100);
            return new CloudBackupResult(saved.Revision, uploadFileRefs.Count, prepared.BytesPrepared);
        }
        catch (Exception ex) when (committedRevision)
        {
            // The original error stays as the inner exception, and the message says the cloud
            // revision was already saved.
            throw new InvalidOperationException(DesktopText.Concat(DesktopText.Get("UI_The_cloud_revision_was_saved_3dde4bc8"), ex.Message), ex);
        }
        finally
        {
            _manualSyncGate.Release();
        }
    }
}
