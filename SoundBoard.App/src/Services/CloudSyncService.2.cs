/*
 * Merges DMX timelines and profiles shared between accounts with the cloud, and answers a few
 * small sharing queries. SynchronizeDmxSharesAsync compares each remote entity with a saved
 * baseline and the local copy, uploads the winning local edits per owner, reads the bundles again,
 * downloads reference videos, and returns a new library snapshot with per-entity state records and
 * the keys removed by revocation. Portable blanks the machine-local video path, so comparisons
 * through Same ignore it. The other methods send authorized requests to check recipients, list
 * catalogues and invitations, or refresh permission flags.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;

namespace SoundBoard.App.Services;
public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// Three-way merge for each remote entity: the saved baseline is the last cloud version seen.
    /// If only one side changed since then, that side wins. If both changed, the resolve callback
    /// decides. The stagedLibrary argument replaces a fresh capture of the local library.
    /// </summary>
    private async Task<SharedDmxResult> SynchronizeDmxSharesAsync(string stateFolder, Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve, Func<Task> ensureUnchanged, CancellationToken ct, DmxLibrarySnapshot? stagedLibrary = null, IProgress<SboardProgress>? progress = null)
    {
        string root = _mediaLibraryService.GetLibraryRoot(), scope = GetSyncScope();
        var saved = SharedDmxStateStore.Load(root);
        // Saved state from another sync scope aborts the run before anything is read or written.
        if (saved.Any(s => s.Scope != scope)) throw new InvalidOperationException("Shared DMX resources belong to another account or server.");
        DmxLibrarySnapshot library = stagedLibrary ?? new DmxLibraryService(root).Capture();
        // Keyed by (Kind, Id); ToDictionary throws if the captured library holds two entries with
        // the same kind and id.
        var local = library.Timelines.Select(t => new DmxSharedEntity("timeline", t.Id, false, JsonSerializer.SerializeToElement(t))).Concat(library.Profiles.Select(p => new DmxSharedEntity("profile", p.Id, false, JsonSerializer.SerializeToElement(p)))).ToDictionary(e => (e.Kind, e.Id));
        var bundles = await ReadDmxBundlesAsync(ct);
        // Older share-*.json files for this scope serve only as fallback timeline baselines when
        // no saved state exists.
        var legacy = Directory.EnumerateFiles(stateFolder, "share-*.json").Select(p => JsonSerializer.Deserialize<SharedBaseline>(File.ReadAllText(p))).Where(b => b?.Scope == scope).ToList();
        List<DmxSharedEntity> result = []; List<SharedDmxState> states = [];
        HashSet<(string Kind, Guid Id)> seen = [];
        foreach (var bundle in bundles)
        {
            List<DmxSharedEntity> changes = [];
            foreach (var remote in bundle.Entities)
            {
                // A key met in two bundles means two owners claim it, so the whole sync stops.
                if (!seen.Add((remote.Kind, remote.Id))) throw new InvalidDataException("Different owners share the same DMX resource ID.");
                var baseline = saved.SingleOrDefault(s => s.Kind == remote.Kind && s.Id == remote.Id);
                if (baseline is null && remote.Kind == "timeline")
                {
                    // Looks only in legacy files from the same owner. A match becomes an active,
                    // editable-as-remote baseline with its video path blanked.
                    var legacyTimeline = legacy.Where(b => b.Content.Share.OwnerId == bundle.OwnerId).SelectMany(b => b.Content.Timelines.EnumerateArray()).FirstOrDefault(t => t.GetProperty("Id").GetGuid() == remote.Id);
                    if (legacyTimeline.ValueKind != JsonValueKind.Undefined) baseline = new SharedDmxState(scope, bundle.OwnerId, remote.Kind, remote.Id, remote.CanEdit, true, Portable(remote with { Content = legacyTimeline }));
                }
                if (baseline is not null && baseline.OwnerId != bundle.OwnerId) throw new InvalidDataException("DMX owner identity conflict.");
                local.TryGetValue((remote.Kind, remote.Id), out var localEntity);
                var cloudContent = Portable(remote); var ourContent = localEntity is null ? (JsonElement?)null : Portable(localEntity);
                // Without a baseline there is no way to tell whose edit is newer, so a differing
                // local copy stops the sync instead of being overwritten.
                if (baseline is null && localEntity is not null && !Same(ourContent!.Value, cloudContent)) throw new InvalidDataException("A shared DMX resource conflicts with a local resource. No local data was replaced.");
                var selected = cloudContent;
                // Merge logic runs only when the entity is editable, a baseline exists, and the
                // local copy differs from both baseline and cloud, or is missing while not
                // revoked. Otherwise the cloud version wins. For example, if local equals
                // baseline, the cloud copy is simply taken.
                if (remote.CanEdit && baseline is not null && (!baseline.RemovedByRevocation || ourContent is not null) && (ourContent is null || !Same(ourContent.Value, baseline.Baseline)) && (ourContent is null || !Same(ourContent.Value, cloudContent)))
                {
                    // The cloud is unchanged since the baseline, so the local edit is the only
                    // change and is kept without asking.
                    if (remote.CanEdit && ourContent is not null && Same(cloudContent, baseline.Baseline)) selected = ourContent.Value;
                    else
                    {
                        // For profiles with comparable dates, a positive order means the local
                        // copy is newer and wins.
                        if (remote.Kind == "profile" && ourContent is not null && CloudSyncMerge.CompareProfileDates(ourContent.Value, cloudContent) is { } order)
                            selected = order > 0 ? ourContent.Value : cloudContent;
                        else
                        {
                            var key = new CloudSyncEntityKey(remote.Kind == "timeline" ? CloudSyncEntityKind.CoopTimeline : CloudSyncEntityKind.DmxProfile, remote.Id);
                            // Keep-both is never offered here. RemoteOnly marks a case where the
                            // local copy is missing or the entity cannot be edited.
                            var conflict = new CloudSyncConflict(key, new CloudSyncEntity(key, baseline.Baseline), ourContent is null ? null : new CloudSyncEntity(key, ourContent.Value), new CloudSyncEntity(key, cloudContent)) { CanKeepBoth = false, RemoteOnly = !remote.CanEdit || ourContent is null };
                            var choice = await resolve(conflict);
                            // Any answer other than a usable KeepOurs or Remote aborts the sync,
                            // leaving local data untouched.
                            if (choice == CloudSyncChoice.KeepOurs && remote.CanEdit && ourContent is not null) selected = ourContent.Value;
                            else if (choice != CloudSyncChoice.Remote) throw new OperationCanceledException("Shared DMX changes were preserved.");
                        }
                    }
                }
                // Only entities whose chosen content differs from the cloud are uploaded.
                if (!Same(selected, cloudContent)) changes.Add(remote with { Content = selected });
            }
            if (changes.Count > 0)
            {
                // Checked again just before each write, because the resolve callback may have
                // waited on the user.
                await ensureUnchanged(); if (GetSyncScope() != scope) throw new InvalidOperationException("Account changed during shared sync.");
                using var request = CreateAuthorizedRequest(HttpMethod.Put, $"sharing/dmx/owners/{bundle.OwnerId}/content");
                request.Content = JsonContent.Create(new DmxSharedSaveRequest(bundle.SnapshotId, changes));
                using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
            }
        }
        // Re-read so that the result reflects the server after the uploads above.
        bundles = await ReadDmxBundlesAsync(ct);
        Dictionary<Guid, string?> mediaPaths = [];
        foreach (var bundle in bundles) if (bundle.Files is { ValueKind: JsonValueKind.Array } files)
        {
            var timelineIds = bundle.Entities.Where(e => e.Kind == "timeline").Select(e => e.Id).ToHashSet();
            var refs = JsonSerializer.Deserialize<List<CloudLibraryFileRef>>(files, JsonOptions) ?? [];
            // Each file reference must point to a timeline in this bundle, target
            // ReferenceVideoPath, carry a GUID file id and a non-negative size. No timeline may
            // have two references.
            if (refs.Any(f => !timelineIds.Contains(f.ButtonId) || f.PropertyName != "ReferenceVideoPath" || !Guid.TryParse(f.FileId, out _) || f.SizeBytes < 0) || refs.Select(f => f.ButtonId).Distinct().Count() != refs.Count) throw new InvalidDataException("Invalid shared timeline media metadata.");
            // The progress total counts each distinct file once. For example, two timelines
            // sharing one 10-byte file give bytes = 10.
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); long bytes = refs.DistinctBy(f => f.FileId).Sum(f => f.SizeBytes), downloaded = 0;
            foreach (var file in refs.DistinctBy(f => f.FileId)) { if (GetSyncScope() != scope) throw new InvalidOperationException("Account changed during shared sync."); paths[file.FileId] = await DownloadFileAsync(file, file.OriginalFileName, BuildDestinationPath(file), bytes, downloaded, progress, ct, null, bundle.OwnerId); downloaded += file.SizeBytes; }
            // Every timeline of the bundle gets an entry, null meaning no video. Add throws if the
            // same timeline id appears in two bundles.
            foreach (var id in timelineIds) mediaPaths.Add(id, null);
            foreach (var f in refs) mediaPaths[f.ButtonId] = paths[f.FileId];
        }
        // Builds the result from the fresh bundles; every remote entity becomes an active state
        // with its current content as the new baseline.
        var remoteKeys = new HashSet<(string, Guid)>();
        foreach (var bundle in bundles) foreach (var remote in bundle.Entities) { if (!remoteKeys.Add((remote.Kind, remote.Id))) throw new InvalidDataException("Shared DMX identity collision."); result.Add(remote); states.Add(new SharedDmxState(scope, bundle.OwnerId, remote.Kind, remote.Id, remote.CanEdit, true, Portable(remote))); }
        var absent = saved.Where(s => !remoteKeys.Contains((s.Kind, s.Id))).ToList();
        // Invitations are fetched only when some previously shared entity has disappeared.
        var invitations = absent.Count > 0 ? await ListDmxInvitationsAsync(ct) : [];
        var userId = Guid.Parse(_appSettings.AuthUserId); HashSet<(string Kind, Guid Id)> removed = [];
        // A vanished entity is revoked if it was already flagged or a matching revoked invitation
        // exists for this user. Revoked keys are reported for removal. Otherwise the local copy
        // stays in the library as an inactive, read-only entry.
        foreach (var old in absent) { bool revoked = old.RemovedByRevocation || invitations.Any(s => s.Status == "revoked" && s.OwnerId == old.OwnerId && s.RecipientUserId == userId && s.ResourceKind == old.Kind && s.PlaylistId == old.Id); states.Add(old with { Active = false, CanEdit = false, RemovedByRevocation = revoked }); if (revoked) removed.Add((old.Kind, old.Id)); else if (local.TryGetValue((old.Kind, old.Id), out var keep)) result.Add(keep); }
        // Video paths come from the downloads when the bundle listed files; otherwise the path
        // already in the local library is kept. The snapshot is validated before it is returned.
        var snapshot = new DmxLibrarySnapshot(1, result.Where(e => e.Kind == "timeline").Select(e => JsonSerializer.Deserialize<DmxLibraryEntry>(e.Content, JsonOptions)!).Select(t => t with { Timeline = t.Timeline with { ReferenceVideoPath = mediaPaths.TryGetValue(t.Id, out var p) ? p : library.Timelines.FirstOrDefault(old => old.Id == t.Id)?.Timeline.ReferenceVideoPath } }).ToList(), result.Where(e => e.Kind == "profile").Select(e => JsonSerializer.Deserialize<DmxProfileDraft>(e.Content, JsonOptions)!).ToList()); DmxLibraryService.Validate(snapshot); return new(snapshot, states, removed);
    }
    /// <summary>
    /// Produces a machine-independent copy of an entity: a timeline's local video path is cleared
    /// so that it never counts as a content change.
    /// </summary>
    private static JsonElement Portable(DmxSharedEntity entity)
    {
        var node = JsonNode.Parse(entity.Content.GetRawText())!.AsObject();
        if (entity.Kind == "timeline") node["Timeline"]!["ReferenceVideoPath"] = null;
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>
    /// Compares parsed JSON trees rather than raw text, so differences in whitespace and formatting
    /// do not count.
    /// </summary>
    private static bool Same(JsonElement a, JsonElement b) => JsonNode.DeepEquals(JsonNode.Parse(a.GetRawText()), JsonNode.Parse(b.GetRawText()));
    // A shared playlist travels as a one-playlist snapshot.
    private static CloudLibrarySnapshot SharedSnapshot(SharedPlaylistContent content) => new(SnapshotFormatVersion, DateTime.UtcNow, [JsonSerializer.Deserialize<Playlist>(content.Playlist, JsonOptions) ?? throw new InvalidDataException("Invalid shared playlist.")], JsonSerializer.Deserialize<List<CloudLibraryFileRef>>(content.Files, JsonOptions) ?? [], new DmxLibrarySnapshot(1, JsonSerializer.Deserialize<List<DmxLibraryEntry>>(content.Timelines, JsonOptions) ?? [], []));

    /// <summary>
    /// When either side is null, the result is true only if both are null.
    /// </summary>
    private static bool Equivalent(CloudSyncEntity? a, CloudSyncEntity? b) => a is not null && b is not null ? JsonNode.DeepEquals(JsonNode.Parse(a.Payload.GetRawText()), JsonNode.Parse(b.Payload.GetRawText())) : a == b;

    public async Task<bool> SharingRecipientExistsAsync(string email, CancellationToken ct = default)
    {
        // Posts the email address and reads a plain boolean from the response body.
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "sharing/recipient/check"); request.Content = JsonContent.Create(new SharingRecipientCheckRequest(email));
        using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<bool>(ct);
    }

    /// <summary>
    /// Delegates to the state store using the current library root, user and scope.
    /// </summary>
    public bool RefreshDmxPermissions(IReadOnlyList<CloudPlaylistSummary> catalogue) => SharedDmxStateStore.RefreshPermissions(_mediaLibraryService.GetLibraryRoot(), Guid.Parse(_appSettings.AuthUserId), GetSyncScope(), catalogue);
    public bool RefreshPlaylistPermissions(IEnumerable<Playlist> playlists, IReadOnlyList<PlaylistShareResponse> shares)
    {
        string currentScope = GetSyncScope();
        var currentUser = Guid.Parse(_appSettings.AuthUserId);
        bool changed = false;
        // Uses |= rather than ||, so every playlist is refreshed even after one reports a change.
        foreach (var playlist in playlists) changed |= PlaylistSharingState.RefreshPermissions(playlist, currentUser, currentScope, shares);
        return changed;
    }

    public async Task<List<CloudPlaylistSummary>> ListDmxSharesAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/dmx/catalogue");
        using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
        // An empty or null body yields an empty list.
        return await response.Content.ReadFromJsonAsync<List<CloudPlaylistSummary>>(ct) ?? [];
    }
    public async Task<List<PlaylistShareResponse>> ListDmxInvitationsAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/dmx/invites");
        using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
        // Used by the merge to tell revoked shares from other disappearances; a null body yields
        // an empty list.
        return await response.Content.ReadFromJsonAsync<List<PlaylistShareResponse>>(ct) ?? [];
    }

}
