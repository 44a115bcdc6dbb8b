using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
  /// <summary>
  /// Chunk size proposed when an upload session starts: 4 × 1024 × 1024 = 4,194,304 bytes.
  /// UploadFileAsync also falls back to it when the server reports no positive chunk size.
  /// </summary>
  private const int DefaultChunkSize = 4 * 1024 * 1024;
  /// <summary>
  /// Stamped into every saved snapshot and compared on download, where any other value is rejected
  /// as unsupported.
  /// </summary>
  private const string SnapshotFormatVersion = "cloud-library-v1";
  /// <summary>
  /// Marks a media path as a server file id rather than a disk path; IsExistingLocalFile returns
  /// false for any path with this prefix.
  /// </summary>
  private const string CloudPathPrefix = "cloud://";

  private readonly AppSettings _appSettings;
  private readonly Auth.IAuthSessionStore _authSessionStore;
  private readonly IMediaLibraryService _mediaLibraryService;
  /// <summary>
  /// One client serves every request of this instance and is released in Dispose. Requests carry
  /// absolute URIs, so no base address is set.
  /// </summary>
  private readonly HttpClient _httpClient = new();
  /// <summary>
  /// Single-slot gate, so at most one holder at a time; it is disposed together with the client.
  /// </summary>
  private readonly SemaphoreSlim _manualSyncGate = new(1, 1);

  public CloudSyncService(
    AppSettings appSettings,
    Auth.IAuthSessionStore authSessionStore,
    IMediaLibraryService mediaLibraryService)
  {
    _appSettings = appSettings;
    _authSessionStore = authSessionStore;
    _mediaLibraryService = mediaLibraryService;
  }


  /// <summary>
  /// A non-success status becomes a CloudSyncFailure through EnsureSuccessAsync, a JSON null body
  /// throws, and a missing message is returned as an empty string.
  /// </summary>
  public async Task<CloudSyncStatus> GetStatusAsync(CancellationToken cancellationToken = default)
  {
    using var request = CreateAuthorizedRequest(HttpMethod.Get, "sync/status");
    using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

    var payload = await response.Content.ReadFromJsonAsync<SyncStatusResponse>(cancellationToken).ConfigureAwait(false)
                  ?? throw new InvalidOperationException(DesktopText.Get("UI_Cloud_sync_status_response_was_6fffe858"));

    return new CloudSyncStatus(
      payload.CanSync,
      payload.StorageUsedBytes,
      payload.MaxStorageBytes,
      payload.LatestRevision,
      payload.LatestSnapshotCreatedAtUtc,
      payload.Message ?? string.Empty,
      payload.LatestDeviceName);
  }

  /// <summary>
  /// bytesPrepared is the size of every distinct local file considered, including those the server
  /// already had, not only the bytes actually sent.
  /// </summary>
  public async Task<CloudBackupResult> UploadLibraryAsync(
    IEnumerable<Playlist> playlists,
    IProgress<SboardProgress>? progress = null,
    CancellationToken cancellationToken = default)
  {
    var (snapshot, bytesPrepared) = await PrepareLibraryAsync(playlists, progress, cancellationToken).ConfigureAwait(false);
    var save = await SaveSnapshotAsync(snapshot, snapshot.Files, cancellationToken).ConfigureAwait(false);
    return new CloudBackupResult(save.Revision, snapshot.Files.Count, bytesPrepared);
  }

  private async Task<(CloudLibrarySnapshot Snapshot, long BytesPrepared)> PrepareLibraryAsync(
    IEnumerable<Playlist> playlists,
    IProgress<SboardProgress>? progress,
    CancellationToken cancellationToken,
    DmxLibrarySnapshot? stagedLibrary = null)
  {
    // A staged library passed in by the caller takes the place of a fresh capture from the library
    // root; either way it is validated before any hashing or upload.
    var dmx = stagedLibrary ?? new Services.DmxLibraryService(_mediaLibraryService.GetLibraryRoot()).Capture();
    Services.DmxLibraryService.Validate(dmx);
    var allPlaylists = playlists.ToList();
    // Playlists with Sharing set come from someone else, so the timelines they reference are
    // collected here to be left out of this account's snapshot.
    var sharedTimelineIds = allPlaylists
      .Where(p => p.Sharing is not null)
      .SelectMany(p => p.Sharing.TimelineIds)
      .ToHashSet();
    var sharedDmxStates = SharedDmxStateStore.Load(_mediaLibraryService.GetLibraryRoot());
    // Every stored shared-DMX state has to belong to the current sync scope; a single foreign
    // entry stops the backup before anything is hashed or sent.
    if (sharedDmxStates.Any(s => s.Scope != GetSyncScope()))
      throw new InvalidOperationException("Shared DMX resources belong to another account or server.");

    sharedTimelineIds.UnionWith(sharedDmxStates.Where(s => s.Kind == "timeline").Select(s => s.Id));
    var sharedProfileIds = sharedDmxStates.Where(s => s.Kind == "profile").Select(s => s.Id).ToHashSet();
    // Shared timelines and profiles are removed from the snapshot by id, so only resources this
    // account owns are backed up.
    dmx = dmx with
    {
      Timelines = dmx.Timelines.Where(t => !sharedTimelineIds.Contains(t.Id)).ToList(),
      Profiles = dmx.Profiles.Where(p => !sharedProfileIds.Contains(p.Id)).ToList()
    };

    var exportedPlaylists = ClonePlaylists(allPlaylists.Where(p => p.Sharing is null));
    foreach (var playlist in exportedPlaylists)
    {
      // A non-blank idle image path that is not an existing local file stops the backup, and the
      // message names the playlist and the file.
      if (!string.IsNullOrWhiteSpace(playlist.IdleImagePath) && !IsExistingLocalFile(playlist.IdleImagePath))
        throw new InvalidOperationException(DesktopText.Format("UI_Missing_local_file_for_0_919fb180", playlist.Name, Path.GetFileName(playlist.IdleImagePath)));
    }

    // Missing button media is skipped silently here, because CollectLocalFiles yields only files
    // that exist; idle images and reference videos are checked explicitly instead.
    var candidates = CollectLocalFiles(exportedPlaylists).ToList();
    foreach (var timeline in dmx.Timelines)
    {
      var dmxMedia = timeline.Timeline.ReferenceVideoPath;
      if (!string.IsNullOrWhiteSpace(dmxMedia) && !IsExistingLocalFile(dmxMedia))
        throw new InvalidOperationException(DesktopText.Format("UI_Missing_local_file_for_0_919fb180", timeline.Timeline.Name, Path.GetFileName(dmxMedia)));
      // The timeline id takes the owner slot and the property name is "ReferenceVideoPath". The
      // role is "audio" for a listed audio extension, otherwise "video".
      if (IsExistingLocalFile(dmxMedia))
        candidates.Add(new CloudLocalFileCandidate(
          timeline.Id,
          nameof(DmxLibraryEntry.Timeline.ReferenceVideoPath),
          timeline.Timeline.ReferenceVideoPath,
          IsAudioExtension(Path.GetExtension(timeline.Timeline.ReferenceVideoPath).ToLowerInvariant()) ? "audio" : "video",
          timeline.Timeline.Name));
    }

    // One file used by several buttons is hashed and uploaded once; paths compare
    // case-insensitively. The full candidates list is still kept for rewriting every reference.
    var uniqueCandidates = candidates
      .GroupBy(item => item.SourcePath, StringComparer.OrdinalIgnoreCase)
      .Select(group => group.First())
      .ToList();

    var totalBytes = uniqueCandidates.Sum(item => new FileInfo(item.SourcePath).Length);
    long syncedBytes = 0;
    var uploadedByPath = new Dictionary<string, SyncFileResponse>(StringComparer.OrdinalIgnoreCase);

    var pendingUploads = new List<CloudPendingUpload>();

    for (var index = 0; index < uniqueCandidates.Count; index++)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var candidate = uniqueCandidates[index];
      var fileInfo = new FileInfo(candidate.SourcePath);
      // Checking progress spreads over 5 to 85 percent: with 4 files, index 2 reports 5 + 2 × 80 /
      // 4 = 45.
      var preparingProgress = 5 + (index * 80.0 / Math.Max(1, uniqueCandidates.Count));
      Report(progress, DesktopText.Format("UI_Checking_0_6911f087", candidate.DisplayName), preparingProgress);
      var sha256 = await CalculateSha256Async(candidate.SourcePath, cancellationToken).ConfigureAwait(false);
      var checkStatus = await CheckFileAsync(sha256, cancellationToken).ConfigureAwait(false);

      // Content the server already holds by this hash is reused as is and counts toward no quota
      // or upload.
      if (checkStatus.Exists && checkStatus.File is not null)
      {
        uploadedByPath[candidate.SourcePath] = checkStatus.File;
        continue;
      }

      pendingUploads.Add(new CloudPendingUpload(candidate, sha256, fileInfo.Length));
    }

    var requiredUploadBytes = pendingUploads.Sum(item => item.SizeBytes);
    // The quota is only consulted when something must be sent. For example, a 10 GB limit, 9.5 GB
    // used and 1 GB required leaves 0.5 GB available and throws; a limit of 0 skips the check, and
    // Math.Max keeps the available amount from going below zero.
    if (requiredUploadBytes > 0)
    {
      var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
      var availableUploadBytes = Math.Max(0, status.MaxStorageBytes - status.StorageUsedBytes);
      if (status.MaxStorageBytes > 0 && requiredUploadBytes > availableUploadBytes)
      {
        throw new InvalidOperationException(DesktopText.Format(
          "UI_Online_storage_limit_exceeded_Used_80f34b81",
          FormatBytes(status.StorageUsedBytes),
          FormatBytes(status.MaxStorageBytes),
          FormatBytes(availableUploadBytes),
          FormatBytes(requiredUploadBytes)));
      }
    }

    // Sent as completedBytes, so the byte-level upload progress covers the pending uploads only,
    // against requiredUploadBytes.
    long pendingSyncedBytes = 0;
    for (var index = 0; index < pendingUploads.Count; index++)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var pending = pendingUploads[index];
      var filePayload = await UploadFileAsync(
        pending.Candidate.SourcePath,
        pending.Candidate.DisplayName,
        pending.Candidate.MediaRole,
        pending.Sha256,
        requiredUploadBytes,
        pendingSyncedBytes,
        progress,
        cancellationToken).ConfigureAwait(false);
      uploadedByPath[pending.Candidate.SourcePath] = filePayload;
      pendingSyncedBytes += pending.SizeBytes;
      syncedBytes += pending.SizeBytes;
      var activeProgress = 5 + ((index + 1) * 80.0 / Math.Max(1, uniqueCandidates.Count));
      Report(progress, DesktopText.Format("UI_Synced_0_of_1_files_6c09b995", index + 1, uniqueCandidates.Count), activeProgress);
    }

    // ToList runs the lazy rewrite now and gives a list that the timeline step can append to.
    // Timeline candidates match no playlist or button id, so they are handled below.
    var snapshotFiles = ApplyCloudReferences(exportedPlaylists, candidates, uploadedByPath).ToList();
    dmx = dmx with { Timelines = dmx.Timelines.Select(timeline =>
      {
        var original = timeline.Timeline.ReferenceVideoPath;
        // Timelines whose reference video was neither found on the server nor uploaded keep their
        // path and add no file reference.
        if (original is null || !uploadedByPath.TryGetValue(original, out var uploaded)) return timeline;
        // This timeline's candidate was added in the loop above; it supplies the media role and
        // property name stored in the file reference.
        var candidate = candidates.First(c => c.ButtonId == timeline.Id && c.PropertyName == nameof(DmxLibraryEntry.Timeline.ReferenceVideoPath));
        snapshotFiles.Add(new CloudLibraryFileRef(uploaded.Id, uploaded.Sha256, uploaded.OriginalFileName, uploaded.ContentType, uploaded.SizeBytes, candidate.MediaRole, timeline.Id, candidate.PropertyName));
        return timeline with { Timeline = timeline.Timeline with { ReferenceVideoPath = ToCloudPath(uploaded.Id) } };
      }).ToList() };

    var snapshot = new CloudLibrarySnapshot(
      SnapshotFormatVersion,
      DateTime.UtcNow,
      exportedPlaylists,
      [.. snapshotFiles],
      dmx,
      null);

    // The byte total is the sum over all unique candidates, computed before any file was uploaded.
    return (snapshot, totalBytes);
  }

  /// <summary>
  /// A null revision id makes DownloadRevisionAsync request the latest snapshot.
  /// </summary>
  public Task<CloudRestoreResult> DownloadLatestLibraryAsync(
    IProgress<SboardProgress>? progress = null,
    CancellationToken cancellationToken = default) =>
    DownloadRevisionAsync(null, progress, cancellationToken);

}
