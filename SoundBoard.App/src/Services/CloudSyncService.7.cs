/*
 * Prepares local playlists and DMX profiles and timelines that mirror other owners' shares for
 * conversion before a sync. Owner access is restored first, then the resolve callback is asked
 * once for each unexpired share that matches a local playlist. Shared DMX entities that differ
 * from their local copies are collected alongside. If anything needs converting, the library is
 * exported to a backup, with ensureUnchanged awaited before and after the export, and only then
 * converted. The result carries the adjusted DMX library, the touched keys and a map from local
 * playlist id to share id.
 */
using System.IO;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.App.Managers;
using SoundBoard.Auth;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    private async Task<CopyAdoptionResult> AdoptSharedCopiesAsync(
        List<Playlist> source,
        CancellationToken ct,
        Func<CloudSyncConflict, Task<CloudSyncChoice>> resolve,
        Func<Task> ensureUnchanged,
        IProgress<SboardProgress> progress)
    {
        var user = Guid.Parse(_appSettings.AuthUserId);
        foreach (var playlist in source)
            PlaylistSharingState.RestoreOwnerAccess(playlist, user);
        var libraryRoot = _mediaLibraryService.GetLibraryRoot();
        var localDmx = new DmxLibraryService(libraryRoot).Capture();
        var touched = new HashSet<CloudSyncEntityKey>();
        var mapping = new Dictionary<Guid, Guid>();
        var shares = await ListSharesAsync(ct);
        var choices = new List<(Playlist Playlist, CloudSyncChoice Choice)>();
        // A share counts as live if it has no expiry, if its expiry is not marked UTC, or if it
        // expires in the future. A share expiring in the past with UTC kind is skipped.
        foreach (var share in shares.Where(s => s.ExpiresAt is null or { Kind: not DateTimeKind.Utc } or > DateTime.UtcNow))
        {
            var local = source.SingleOrDefault(p => p.Id == share.LocalPlaylistId);
            if (local is null)
                continue;

            ct.ThrowIfCancellationRequested();

            var provenance = local.Provenance;
            // The playlist is flagged as likely linked when its provenance owner matches the share
            // owner and its server equals the API base URL, ignoring case and trailing slashes.
            var likelyLinked = provenance?.OwnerId == share.OwnerId &&
                               string.Equals(provenance.Server?.TrimEnd('/'), _appSettings.AuthApiBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
            var conflict = new CloudSyncConflict(
                new CloudSyncEntityKey(CloudSyncEntityKind.Playlist, local.Id),
                null,
                null,
                null)
            {
                Adoption = new SharedCopyAdoption(
                    local.Name,
                    share.OwnerEmail,
                    likelyLinked,
                    Mine: false)
            };
            var choice = await resolve(conflict);
            // Any answer other than KeepMine or UseTheirs aborts the whole adoption before the
            // backup or any conversion happens.
            if (choice is not CloudSyncChoice.KeepMine and not CloudSyncChoice.UseTheirs)
                throw new OperationCanceledException();
            choices.Add((local, choice));
			// Dictionary.Add throws if two live shares point at the same local playlist.
			mapping.Add(local.Id, share.Id);
        }

        var sharedDmx = await ReadDmxBundlesAsync(ct);
        var previous = SharedDmxStateStore.Load(libraryRoot);
        var owners = shares.Where(s => s.ExpiresAt is null or { Kind: not DateTimeKind.Utc } or > DateTime.UtcNow).Select(s => s.OwnerId).ToHashSet();
        // Every entity from a bundle whose owner has a live share is adopted without comparison.
        var dmxEntities = sharedDmx.Where(b => owners.Contains(b.OwnerId)).ToList().SelectMany(b => b.Entities).ToList();
        foreach (var entity in sharedDmx.SelectMany(b => b.Entities))
        {
            // Entities already recorded in the saved shared-DMX state are left alone.
            if (previous.Any(s => s.Kind == entity.Kind && s.Id == entity.Id))
                continue;
            // Timelines that a source playlist's sharing already references are skipped.
            if (entity.Kind == "timeline" && source.Any(p => p.Sharing?.TimelineIds.Contains(entity.Id) == true))
                continue;
            var local = entity.Kind == "profile"
                ? localDmx.Profiles.Where(p => p.Id == entity.Id).Select(p => (JsonElement?)JsonSerializer.SerializeToElement(p)).FirstOrDefault()
                : localDmx.Timelines.Where(t => t.Id == entity.Id).Select(t => (JsonElement?)JsonSerializer.SerializeToElement(t)).FirstOrDefault();
            // The local content is put into a copy of the entity so both sides pass through the
            // same Portable normalisation. Only an existing local copy that differs is added.
            if (local is not null && !Same(Portable(entity with{Content=local.Value}),Portable(entity)))
                dmxEntities.Add(entity);
        }

        // With nothing to adopt, the call returns the captured library unchanged and writes no
        // backup.
        if (choices.Count == 0 && dmxEntities.Count == 0)
            return new CopyAdoptionResult(localDmx, touched, mapping);

        await ensureUnchanged();
        var backupFolder = Path.Combine(libraryRoot, "backups");
        Directory.CreateDirectory(backupFolder);
        await new SboardService(_mediaLibraryService, _appSettings).ExportAsync(
            Path.Combine(backupFolder, $"before-shared-adoption-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.sboard"),
            source,
            progress);
        await ensureUnchanged();

        foreach (var (local, choice) in choices)
            SharedCopyConversion.ConvertPlaylist(source, local, choice, touched);
		var dmx = localDmx;
		dmx = SharedCopyConversion.PreserveDependencies(source, dmx, dmxEntities.Where(e => e.Kind == "timeline").Select(e => e.Id).ToHashSet(), dmxEntities.Where(e => e.Kind == "profile").Select(e => e.Id).ToHashSet(), touched, previous);
        DmxLibraryService.Validate(dmx);
        return new CopyAdoptionResult(dmx, touched, mapping);
    }
}
