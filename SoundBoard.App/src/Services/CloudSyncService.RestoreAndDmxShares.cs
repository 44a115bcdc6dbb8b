/*
 * Restores a cloud revision into the local library and reconciles DMX timelines and fixture
 * profiles shared between accounts. Both restore and share sync hold a scope (a hash of the API
 * base address, user id and library root) and recheck it, along with the caller's ensureUnchanged
 * callback, after every network wait. Restore downloads the revision, merges the shared DMX
 * bundles into its projection, optionally makes the revision current on the server, and then
 * writes pending.json, applies the result, writes baseline.json and acknowledges the deletion
 * journal, in that order. Share sync does a three-way comparison of baseline, local and remote
 * content, pushes only local edits to each owner, then reloads the bundles to form the new
 * baseline. Portable and Same keep local video paths out of every comparison.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Auth;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// Restaura una revisión desde la nube y la aplica a la biblioteca local. Si se indica una revisión,
    /// el servidor la marca como actual antes de que se escriba el baseline local.
    /// </summary>
    public async Task<CloudRestoreResult> RestoreExactAsync(
        Func<CloudSyncLibrary, Task> apply,
        Func<Task> ensureUnchanged,
        IProgress<SboardProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? revisionId = null,
        string? expectedSnapshotId = null)
    {
        // The gate keeps this restore from running alongside another manual sync; it is released
        // only in the finally block.
        await _manualSyncGate.WaitAsync(cancellationToken);
        // Tras el restore en el servidor esto pasa a true: el respaldo ya cambió en el servidor aunque
        // fallemos después, y el mensaje de error debe admitirlo.
        var restoredOnServer = false;
        // Failures before the server restore propagate unchanged; after it, the catch below wraps
        // them.
        try
        {
            // El diario de borrados se lee antes de descargar y sólo se confirma tras aplicar la restauración.
            var deletionJournal = CloudDeletionJournal.ForAccount(
                _mediaLibraryService.GetLibraryRoot(), _appSettings.AuthApiBaseUrl, _appSettings.AuthUserId);
            // Deletions read here are acknowledged only after apply succeeds, so a failed restore
            // leaves them pending.
            var restoredDeletions = deletionJournal.Read();
            // The scope is captured before any await and compared again after each await.
            var scope = GetSyncScope();
            // Restoring a named revision requires a GUID expected snapshot id; a null or malformed
            // value throws before any download.
            if (revisionId is not null && !Guid.TryParse(expectedSnapshotId, out _))
                throw new ArgumentException(nameof(expectedSnapshotId));
            // Awaiting the download gives the user time to switch account or library, which the
            // next two checks detect.
            var restored = await DownloadRevisionAsync(revisionId, progress, cancellationToken);
            await ensureUnchanged();
            if (scope != GetSyncScope())
                throw new InvalidOperationException(DesktopText.Get("UI_The_account_or_library_changed_311756b9"));
            // The downloaded baseline records its own scope, so a revision from another account or
            // library is rejected here.
            var receipt = JsonSerializer.Deserialize<SyncBaseline>(restored.BaselineJson);
            if (receipt.Scope != scope)
                throw new InvalidOperationException(DesktopText.Get("UI_The_account_changed_during_download_0416c67d"));

            var cloud = restored.ImportResult;
            // A revision without DMX data is given an empty version-1 snapshot, so the projection
            // below always has a Dmx value.
            var incoming = new CloudSyncLibrary(cloud.Playlists,
                cloud.DmxLibrary ?? new DmxLibrarySnapshot(1, new List<DmxLibraryEntry>(), new List<DmxProfileDraft>()), null);
            // Los recursos DMX compartidos se incorporan al catálogo restaurado.
            var sharedBundles = await ReadDmxBundlesAsync(cancellationToken);
            // Every entity from every owner becomes an active shared state, with its Portable form
            // as the baseline.
            var restoredShared = sharedBundles.SelectMany(b => b.Entities.Select(e =>
                new SharedDmxState(scope, b.OwnerId, e.Kind, e.Id, e.CanEdit, true, Portable(e)))).ToList();
            // If two bundles carry the same kind and id, the distinct count falls below the total,
            // and the restore stops.
            if (restoredShared.Select(s => (s.Kind, s.Id)).Distinct().Count() != restoredShared.Count)
                throw new InvalidDataException("Shared DMX identity collision.");
            var restoredProjection = restoredShared.Select(s => new CloudSyncEntity(
                new CloudSyncEntityKey(s.Kind == "timeline" ? CloudSyncEntityKind.Timeline : CloudSyncEntityKind.FixtureProfile, s.Id),
                s.Baseline)).ToList();
            // Personal entities are keyed so that shared ones can be overlaid on them.
            var byKey = CloudSyncLibraryProjection.Project(incoming.Playlists, incoming.Dmx).ToDictionary(e => e.Key);
            foreach (var item in restoredProjection)
            {
                // The same key with identical content is accepted and replaced by the shared copy;
                // the same key with different content aborts the restore.
                if (byKey.TryGetValue(item.Key, out var existing) && !Same(existing.Payload, item.Payload))
                    throw new InvalidDataException("Shared and personal resource identities conflict.");
                byKey[item.Key] = item;
            }
            // The rebuilt library carries the shared state list, so apply receives it along with
            // the content.
            incoming = CloudSyncLibraryProjection.Rebuild(byKey.Values, false) with { SharedDmx = restoredShared };
            // The projection keeps only cloud:// video paths, so each timeline takes back the local
            // path the download gave it.
            incoming = incoming with { Dmx = incoming.Dmx with { Timelines = incoming.Dmx.Timelines.Select(t => t with { Timeline = t.Timeline with
                { ReferenceVideoPath = cloud.DmxLibrary?.Timelines.FirstOrDefault(old => old.Id == t.Id)?.Timeline.ReferenceVideoPath } }).ToList() } };
            // The checks are repeated because the shared-bundle request was awaited after the
            // previous ones.
            await ensureUnchanged();
            if (scope != GetSyncScope())
                throw new InvalidOperationException(DesktopText.Get("UI_The_account_or_library_changed_311756b9"));
            // The final library is projected and rebuilt once more before anything is written; the
            // result is discarded.
            CloudSyncLibraryProjection.Rebuild(
                CloudSyncLibraryProjection.Project(incoming.Playlists, incoming.Dmx), false);
            // The per-scope folder name is the 64-character hex hash from GetSyncScope.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SoundBoard", "cloud-sync", scope);
            Directory.CreateDirectory(folder);

            // Tras cancelarse no se restaura nada, ni en el servidor ni en disco.
            cancellationToken.ThrowIfCancellationRequested();

            // Only a named revision is restored on the server; without one, the downloaded state
            // is applied locally as is.
            if (revisionId is not null)
            {
                // Guid.Parse throws here if revisionId is not a GUID, before any request is sent;
                // the N format prints 32 hex digits without hyphens.
                using var request = CreateAuthorizedRequest(HttpMethod.Post, $"sync/snapshots/{Guid.Parse(revisionId):N}/restore");
                request.Content = JsonContent.Create(new
                {
                    ExpectedSnapshotId = expectedSnapshotId,
                    MachineId = _authSessionStore.MachineId,
                    WorkstationName,
                    AppVersion = GetAppVersion()
                });
                // A cancellation during this call can leave the server state unknown;
                // restoredOnServer is set only after a success status.
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                await EnsureSuccessAsync(response, cancellationToken);
                // From here on, any failure is reported as having already changed the cloud copy.
                restoredOnServer = true;
                var savedSnapshot = await response.Content.ReadFromJsonAsync<SyncSnapshotSaveResponse>(cancellationToken)
                                    ?? throw new InvalidDataException(DesktopText.Get("UI_Cloud_snapshot_save_response_was_db76181b"));
                // The local receipt takes the new snapshot id and revision returned by the server,
                // so the stored baseline matches the server's current revision.
                receipt = receipt with { SnapshotId = savedSnapshot.Snapshot.Id };
                restored = restored with
                {
                    Revision = savedSnapshot.Snapshot.Revision,
                    BaselineJson = JsonSerializer.Serialize(receipt)
                };
            }

            // pending.json marca la restauración en curso hasta que se aplica y se guarda el baseline.
            DmxTimelineStore.Save(Path.Combine(folder, "pending.json"), restored.BaselineJson);
            // This is the last check before local files change.
            await ensureUnchanged();
            // If apply throws, pending.json stays and baseline.json is not updated.
            await apply(incoming);
            // The baseline is written only after a successful apply, and pending.json is deleted
            // only after the journal is acknowledged.
            DmxTimelineStore.Save(Path.Combine(folder, "baseline.json"), restored.BaselineJson);
            deletionJournal.Acknowledge(restoredDeletions);
            File.Delete(Path.Combine(folder, "pending.json"));
            return restored;
        }
        catch (Exception ex) when (restoredOnServer)
        {
            // The original message is kept and the original exception becomes the inner exception.
            throw new InvalidOperationException(
                DesktopText.Concat(
                    DesktopText.Get("UI_The_cloud_revision_was_saved_3dde4bc8"),
                    ex.Message),
                ex);
        }
        finally
        {
            _manualSyncGate.Release();
        }
    }

    /// <summary>Scope de sincronización: servidor + cuenta + raíz de la biblioteca. Un estado de otra cuenta
    /// o de otra biblioteca queda fuera y no se adopta.</summary>
    private string GetSyncScope()
    {
        // A missing user id throws, so no scope or state folder is ever built for an anonymous
        // session.
        if (string.IsNullOrWhiteSpace(_appSettings.AuthUserId))
        {
            throw new InvalidOperationException(DesktopText.Get("UI_Login_is_required_for_sync_2f31abed"));
        }

        // A base address with a trailing slash and one without give the same scope.
        var normalized = new Uri(_appSettings.AuthApiBaseUrl).AbsoluteUri.TrimEnd('/');
        // Paths that differ only in letter case or in a trailing separator map to the same scope.
        var root = Path.GetFullPath(_mediaLibraryService.GetLibraryRoot())
            .TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // The newline separators keep the three fields from running together across the boundaries
        // of the hash input.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            normalized + "\n" + _appSettings.AuthUserId + "\n" + root)));
    }

    /// <summary>
    /// Returns one bundle per owner whose content this account can see; a JSON null body becomes an
    /// empty list.
    /// </summary>
    private async Task<List<DmxSharedBundle>> ReadDmxBundlesAsync(CancellationToken ct)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/dmx/content");
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<List<DmxSharedBundle>>(ct) ?? [];
    }

    /// <summary>
    /// Returns the merged DMX library, the new share states and the keys removed by revocation. A
    /// stagedLibrary replaces the on-disk capture as the local side.
    /// </summary>
    private async Task<SharedDmxResult> SynchronizeDmxSharesAsync(
        string stateFolder,
        Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve,
        Func<Task> ensureUnchanged,
        CancellationToken ct,
        DmxLibrarySnapshot? stagedLibrary = null)
    {
        var root = _mediaLibraryService.GetLibraryRoot();
        var scope = GetSyncScope();
        var saved = SharedDmxStateStore.Load(root);
        // Any saved state from another scope stops the sync, so shares from another account are
        // never merged.
        if (saved.Any(s => s.Scope != scope))
            throw new InvalidOperationException("Shared DMX resources belong to another account or server.");
        var library = stagedLibrary ?? new DmxLibraryService(root).Capture();
        // Local timelines and profiles are keyed by kind and id; a duplicate key makes
        // ToDictionary throw.
        var local = library.Timelines.Select(t => new DmxSharedEntity("timeline", t.Id, false, JsonSerializer.SerializeToElement(t)))
            .Concat(library.Profiles.Select(p => new DmxSharedEntity("profile", p.Id, false, JsonSerializer.SerializeToElement(p))))
            .ToDictionary(e => (e.Kind, e.Id));
        var bundles = await ReadDmxBundlesAsync(ct);
        // Older share-*.json baselines from this scope are read so that timelines shared before
        // the state store existed still get a baseline.
        var legacy = Directory.EnumerateFiles(stateFolder, "share-*.json").Select(File.ReadAllText)
            .Select(json => JsonSerializer.Deserialize<SharedBaseline>(json))
            .Where(b => b?.Scope == scope).Select(b => b!).ToList();
        var result = new List<DmxSharedEntity>();
        var states = new List<SharedDmxState>();
        var seen = new HashSet<(string, Guid)>();
        foreach (var bundle in bundles)
        {
            var changes = new List<DmxSharedEntity>();
            foreach (var remote in bundle.Entities)
            {
                // A resource id may appear under only one owner per pass.
                if (!seen.Add((remote.Kind, remote.Id))) throw new InvalidDataException("Different owners share the same DMX resource ID.");
                var state = saved.SingleOrDefault(s => s.Kind == remote.Kind && s.Id == remote.Id);
                // Only timelines fall back to the older files; a profile without saved state has
                // no baseline.
                if (state is null && remote.Kind == "timeline")
                {
                    var timeline = legacy.Where(b => b.Content.Share.OwnerId == bundle.OwnerId).SelectMany(b => b.Content.Timelines.EnumerateArray())
                        .FirstOrDefault(t => t.GetProperty("Id").GetGuid() == remote.Id);
                    if (timeline.ValueKind != JsonValueKind.Undefined)
                        state = new SharedDmxState(scope, bundle.OwnerId, remote.Kind, remote.Id, remote.CanEdit, true,
                            Portable(remote with { Content = timeline }));
                }
                // A saved state recorded under a different owner than the current bundle is
                // treated as corrupt data.
                if (state is not null && state.OwnerId != bundle.OwnerId) throw new InvalidDataException("DMX owner identity conflict.");
                var ourValue = local.TryGetValue((remote.Kind, remote.Id), out var ours) ? Portable(ours) : (JsonElement?)null;
                var theirs = Portable(remote);
                // A first-seen shared resource that differs from an unrelated local one is never
                // overwritten silently.
                if (state is null && ours is not null && !Same(ourValue!.Value, theirs))
                    throw new InvalidDataException("A shared DMX resource conflicts with a local resource. No local data was replaced.");
                // Remote content wins unless the merge below picks the local copy.
                var selected = theirs;
                // Merging happens only for editable shares with a baseline, and not when the share
                // was revoked and the local copy has since gone.
                if (remote.CanEdit && state is not null && !(state.RemovedByRevocation && ourValue is null))
                {
                    // If the local copy equals the baseline or the remote, only the remote may
                    // have changed, so the remote copy is kept.
                    if ((ourValue is null || !Same(ourValue.Value, state.Baseline))
                        && (ourValue is null || !Same(ourValue.Value, theirs)))
                    {
                        // If only the local copy changed (remote equals baseline), it is pushed
                        // back to the owner.
                        if (remote.CanEdit && ourValue is not null && Same(theirs, state.Baseline)) selected = ourValue.Value;
                        else
                        {
                            // Both sides changed, or the local copy was deleted, so the caller
                            // must choose; keeping both is never offered.
                            var key = new CloudSyncEntityKey(remote.Kind == "timeline" ? CloudSyncEntityKind.Timeline : CloudSyncEntityKind.FixtureProfile, remote.Id);
                            var conflict = new CloudSyncConflict(key, new CloudSyncEntity(key, state.Baseline),
                                ourValue is null ? null : new CloudSyncEntity(key, ourValue.Value), new CloudSyncEntity(key, theirs))
                            { CanKeepBoth = false, RemoteOnly = !remote.CanEdit || ourValue is null };
                            var choice = await resolve(conflict);
                            // Local is honoured only when a local copy exists; Remote keeps
                            // theirs, and any other choice cancels the whole sync.
                            if (choice == CloudSyncChoice.Local && remote.CanEdit && ourValue is not null) selected = ourValue.Value;
                            else if (choice != CloudSyncChoice.Remote) throw new OperationCanceledException("Shared DMX changes were preserved.");
                        }
                    }
                }
                // Only local content that differs from the remote becomes an upload, so an
                // unchanged bundle sends no request.
                if (!Same(selected, theirs)) changes.Add(remote with { Content = selected });
            }
            if (changes.Count > 0)
            {
                // The same scope checks run before each owner's upload, since each upload follows
                // other awaits.
                await ensureUnchanged();
                if (GetSyncScope() != scope) throw new InvalidOperationException("Account changed during shared sync.");
                using var request = CreateAuthorizedRequest(HttpMethod.Put, $"sharing/dmx/owners/{bundle.OwnerId}/content");
                request.Content = JsonContent.Create(new DmxSharedSaveRequest(bundle.SnapshotId, changes));
                using var response = await _httpClient.SendAsync(request, ct);
                await EnsureSuccessAsync(response, ct);
            }
        }
        // Reload so our own update becomes the new baseline.
        bundles = await ReadDmxBundlesAsync(ct);
        seen.Clear();
        foreach (var bundle in bundles)
            foreach (var entity in bundle.Entities)
            {
                if (!seen.Add((entity.Kind, entity.Id))) throw new InvalidDataException("Shared DMX identity collision.");
                result.Add(entity);
                states.Add(new SharedDmxState(scope, bundle.OwnerId, entity.Kind, entity.Id, entity.CanEdit, true, Portable(entity)));
            }
        // These are resources that were shared before but are no longer offered by any bundle.
        var absent = saved.Where(s => !seen.Contains((s.Kind, s.Id))).ToList();
        // Always reload invitations when at least one authorization is absent. Without this, a
        // collaborator could see the resource disappear but still write from its old local copy.
        var invitations = absent.Count > 0 ? await ListDmxInvitationsAsync(ct) : [];
        var userId = Guid.Parse(_appSettings.AuthUserId!);
        var removed = new HashSet<(string, Guid)>();
        foreach (var old in absent)
        {
            // A resource counts as revoked if it was marked so before or if a matching revoked
            // invitation exists for this user, owner, kind and id.
            var revoked = old.RemovedByRevocation || invitations.Any(s => s.Status == "revoked" &&
                s.OwnerId == old.OwnerId && s.RecipientUserId == userId && s.ResourceKind == old.Kind && s.PlaylistId == old.Id);
            // Absent resources keep an inactive, read-only state so a later pass can recognise
            // them.
            states.Add(old with { Active = false, CanEdit = false, RemovedByRevocation = revoked });
            // Revoked resources leave the merged library; others without access stay only if a
            // local copy exists.
            if (revoked) removed.Add((old.Kind, old.Id));
            else if (local.TryGetValue((old.Kind, old.Id), out var retained)) result.Add(retained);
        }
        // Profiles take their content as is; timelines get back the local video path, which is
        // null for timelines that are new to this installation.
        var mergedLibrary = new DmxLibrarySnapshot(1,
            result.Where(e => e.Kind == "timeline").Select(e => JsonSerializer.Deserialize<DmxLibraryEntry>(e.Content, JsonOptions)!)
                // media paths belong to each local installation
                .Select(t => t with { Timeline = t.Timeline with { ReferenceVideoPath = library.Timelines.FirstOrDefault(old => old.Id == t.Id)?.Timeline.ReferenceVideoPath } }).ToList(),
            result.Where(e => e.Kind == "profile").Select(e => JsonSerializer.Deserialize<DmxProfileDraft>(e.Content, JsonOptions)!).ToList());
        // Validation runs on the merged result before the caller receives it.
        DmxLibraryService.Validate(mergedLibrary);
        return new SharedDmxResult(mergedLibrary, states, removed);
    }

    /// <summary>
    /// Produces the form used for baselines and comparisons: for timelines, the nested reference
    /// video path is set to null, and other kinds are copied unchanged.
    /// </summary>
    private static JsonElement Portable(DmxSharedEntity entity)
    {
        var node = JsonNode.Parse(entity.Content.GetRawText())!.AsObject();
        // Throws if a timeline's content has no Timeline object.
        if (entity.Kind == "timeline") node["Timeline"]!["ReferenceVideoPath"] = null; // local media path
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>
    /// Compares parsed JSON trees rather than raw text.
    /// </summary>
    private static bool Same(JsonElement first, JsonElement second)
        => JsonNode.DeepEquals(JsonNode.Parse(first.GetRawText()), JsonNode.Parse(second.GetRawText()));

    /// <summary>
    /// Wraps one shared playlist as a library snapshot stamped with the current UTC time. A null
    /// playlist throws; null files or timelines become empty lists, and profiles are always empty.
    /// </summary>
    private static CloudLibrarySnapshot SharedSnapshot(SharedPlaylistContent content) => new(
        SnapshotFormatVersion, DateTime.UtcNow,
        [JsonSerializer.Deserialize<Playlist>(content.Playlist, JsonOptions) ?? throw new InvalidDataException("Invalid shared playlist.")],
        JsonSerializer.Deserialize<List<CloudLibraryFileRef>>(content.Files, JsonOptions) ?? [],
        new DmxLibrarySnapshot(1,
            JsonSerializer.Deserialize<List<DmxLibraryEntry>>(content.Timelines, JsonOptions) ?? [],
            new List<DmxProfileDraft>()));
}
