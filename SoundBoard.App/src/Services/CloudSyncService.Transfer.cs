using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;

namespace SoundBoard.App.Services;

/// <summary>
/// Requests, file transfer and cloud references: a local media path becomes "cloud://&lt;fileId&gt;"
/// in a snapshot and is downloaded back to the library folder of its media role.
/// </summary>
public sealed partial class CloudSyncService
{
  /// <summary>
  /// Private JSON shapes for sharing payloads; they carry data only.
  /// </summary>
  private sealed record DmxSharedEntity(string Kind, Guid Id, bool CanEdit, JsonElement Content);
  private sealed record DmxSharedBundle(Guid OwnerId, Guid SnapshotId, List<DmxSharedEntity> Entities);
  private sealed record DmxSharedSaveRequest(Guid SnapshotId, List<DmxSharedEntity> Entities);
  private sealed record DmxShareRequest(string Email, bool CanEdit);
  private sealed record SharingRecipientCheckRequest(string Email);
  private sealed record SharedPlaylistSaveRequest(Guid SnapshotId, JsonElement Playlist, JsonElement Timelines);

  private sealed partial record SharedDmxResult
  {
    /// <summary>
    /// True only for a timeline or fixture-profile key whose id is in the shared library; every
    /// other kind counts as not shared.
    /// </summary>
    public bool IsShared(CloudSyncEntityKey key) => key.Kind switch
    {
      CloudSyncEntityKind.Timeline => Library.Timelines.Any(t => t.Id == key.Id),
      CloudSyncEntityKind.FixtureProfile => Library.Profiles.Any(p => p.Id == key.Id),
      _ => false
    };
  }

  /// <summary>
  /// A blank configured name falls back to the operating system's machine name.
  /// </summary>
  private string WorkstationName => string.IsNullOrWhiteSpace(_appSettings.WorkstationName) ? Environment.MachineName : _appSettings.WorkstationName;

  /// <summary>
  /// Reports "0" when the assembly carries no version.
  /// </summary>
  private static string GetAppVersion() => typeof(CloudSyncService).Assembly.GetName().Version?.ToString() ?? "0";

  /// <summary>
  /// One state folder per sync scope under local application data, in the form
  /// SoundBoard/cloud-sync/&lt;scope&gt;.
  /// </summary>
  private string SyncStateFolder(string scope) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard", "cloud-sync", scope);

  private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string relativePath)
  {
    // Trailing slashes are trimmed from the base before joining, so a base ending in "/api/" and
    // the path "sync/status" give ".../api/sync/status" with a single slash.
    var request = new HttpRequestMessage(method, new Uri(_appSettings.AuthApiBaseUrl.TrimEnd('/') + "/" + relativePath));
    // Without a stored non-empty token the request goes out with no Authorization header.
    if (_authSessionStore.Load()?.AccessToken is { Length: > 0 } token)
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    return request;
  }

  private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
  {
    if (response.IsSuccessStatusCode) return;
    // The server's JSON message is preferred; a body that is not valid JSON falls back to the code
    // and reason, for example "404 Not Found". The response travels with the failure.
    ErrorResponse? error = null;
    try { error = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken).ConfigureAwait(false); }
    catch (JsonException) { }
    throw new CloudSyncFailure(error?.Message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}", response);
  }

  private async Task<T> SendAsync<T>(HttpMethod method, string relativePath, object? body, CancellationToken cancellationToken)
  {
    using var request = CreateAuthorizedRequest(method, relativePath);
    // The body is serialized by its runtime type, so the properties of anonymous objects are
    // written out.
    if (body is not null) request.Content = JsonContent.Create(body, body.GetType());
    using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
           ?? throw new InvalidDataException(DesktopText.Get("UI_Empty_cloud_response_2cd6393f"));
  }

  /// <summary>
  /// The reply is read as a JsonElement and then discarded; only the status check and a non-null
  /// body matter here.
  /// </summary>
  public Task UpdateWorkstationAsync(CancellationToken cancellationToken = default)
    => SendAsync<JsonElement>(HttpMethod.Put, "sync/workstation", new { _authSessionStore.MachineId, WorkstationName, AppVersion = GetAppVersion() }, cancellationToken);

  public async Task<List<CloudRevision>> ListRevisionsAsync(CancellationToken cancellationToken = default)
    => (await SendAsync<RevisionList>(HttpMethod.Get, "sync/snapshots", null, cancellationToken).ConfigureAwait(false)).Items;

  public HashSet<Guid> ReadPreviouslyReceivedPlaylistIds()
  {
    var scope = GetSyncScope();
    // AuthUserId must hold a GUID; a null or malformed value makes Guid.Parse throw.
    return SharedBackupRestore.ReadReceivedIds(SyncStateFolder(scope), scope, Guid.Parse(_appSettings.AuthUserId!));
  }

  public void Dispose()
  {
    _httpClient.Dispose();
    _manualSyncGate.Dispose();
  }

  /// <summary>
  /// Asks by content hash alone whether the server already stores this file.
  /// </summary>
  private Task<SyncFileCheckResponse> CheckFileAsync(string sha256, CancellationToken cancellationToken)
    => SendAsync<SyncFileCheckResponse>(HttpMethod.Post, "sync/files/check", new SyncFileCheckRequest(sha256), cancellationToken);

  /// <summary>
  /// Starts (or resumes) an upload session and sends the file in chunks from the offset the server
  /// already holds.
  /// </summary>
  private async Task<SyncFileResponse> UploadFileAsync(string path, string displayName, string mediaRole, string sha256,
    long totalBytes, long completedBytes, IProgress<SboardProgress>? progress, CancellationToken cancellationToken)
  {
    // The size is read once and used both in the session request and as the loop bound.
    var size = new FileInfo(path).Length;
    var session = await SendAsync<SyncFileUploadSessionResponse>(HttpMethod.Post, "sync/files/uploads",
      new SyncFileUploadStartRequest(sha256, Path.GetFileName(path), ContentType(mediaRole, path), size, DefaultChunkSize), cancellationToken).ConfigureAwait(false);
    // The server may already have the content by hash, in which case no bytes are sent.
    if (session.AlreadyExists && session.File is not null) return session.File;

    await using var stream = File.OpenRead(path);
    // The server's chunk size takes precedence over the one proposed in the session request.
    var buffer = new byte[session.ChunkSizeBytes > 0 ? session.ChunkSizeBytes : DefaultChunkSize];
    // Resumes from the server's offset. For example, a 10 MB file with 4 MB already held and 4 MB
    // chunks sends a 4 MB chunk at offset 4 MB and a 2 MB chunk at 8 MB.
    for (var offset = session.UploadedBytes; offset < size;)
    {
      Report(progress, DesktopText.Format("Cloud_Uploading", displayName), 5 + (completedBytes + offset) * 80.0 / Math.Max(1, totalBytes));
      // Seeking every time lets the next chunk start wherever the server says it stopped, even if
      // it accepted less than was sent.
      stream.Seek(offset, SeekOrigin.Begin);
      // With throwOnEndOfStream set to false the read fills the buffer, except for the last chunk,
      // which may be shorter.
      var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken).ConfigureAwait(false);
      using var request = CreateAuthorizedRequest(HttpMethod.Put, $"sync/files/uploads/{session.UploadId}/chunks?offset={offset}");
      // Only the bytes actually read are sent, so the tail of the buffer left over from a previous
      // chunk is not included.
      request.Content = new ByteArrayContent(buffer, 0, read);
      request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
      using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
      await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
      var chunk = await response.Content.ReadFromJsonAsync<SyncFileChunkResponse>(cancellationToken).ConfigureAwait(false);
      // The server's byte count moves the offset forward; if the reply body is null, the offset
      // advances by the bytes read.
      offset = chunk?.UploadedBytes ?? offset + read;
    }

    // The stored file record comes from the completion call, and a missing record throws.
    var complete = await SendAsync<SyncFileUploadCompleteResponse>(HttpMethod.Post, $"sync/files/uploads/{session.UploadId}/complete", null, cancellationToken).ConfigureAwait(false);
    return complete.File ?? throw new InvalidDataException(DesktopText.Get("UI_Empty_cloud_response_2cd6393f"));
  }

  private static string ContentType(string mediaRole, string path)
    => mediaRole + "/" + (Path.GetExtension(path).TrimStart('.').ToLowerInvariant() is { Length: > 0 } extension ? extension : "octet-stream");

  /// <summary>
  /// Downloads one cloud file to its local path; a file already there with the expected size is
  /// kept. The owner's copy of a shared playlist's file is read through the share.
  /// </summary>
  private async Task<string> DownloadFileAsync(CloudLibraryFileRef file, string originalFileName, string destinationPath, long totalBytes,
    long completedBytes = 0, IProgress<SboardProgress>? progress = null, CancellationToken cancellationToken = default, Guid? shareId = null)
  {
    // An existing file is judged by size only, with no hash check, and is then kept without a
    // request.
    if (File.Exists(destinationPath) && new FileInfo(destinationPath).Length == file.SizeBytes) return destinationPath;
    // Download progress uses 5 to 95 percent of the total bytes.
    Report(progress, DesktopText.Format("Cloud_Downloading", originalFileName), 5 + completedBytes * 90.0 / Math.Max(1, totalBytes));
    // Given a share id, the file is fetched through that invite instead of the account's own file
    // store.
    using var request = CreateAuthorizedRequest(HttpMethod.Get, shareId is { } share ? $"sharing/invites/{share}/files/{file.FileId}" : $"sync/files/{file.FileId}/content");
    // Returning after the headers lets the body stream straight to disk instead of being buffered
    // in memory.
    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
    await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
    // Writing to a ".download" file and then moving it with overwrite keeps a half-written file
    // from ever sitting at the destination path; a leftover partial file is truncated by the next
    // File.Create.
    var partial = destinationPath + ".download";
    await using (var target = File.Create(partial))
      await response.Content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    File.Move(partial, destinationPath, true);
    return destinationPath;
  }

  private string BuildDestinationPath(CloudLibraryFileRef file)
  {
    // Any role other than "audio" or "video" is placed in the image folder.
    var folder = file.MediaRole switch
    {
      "audio" => _mediaLibraryService.GetAudioFolder(),
      "video" => _mediaLibraryService.GetVideoFolder(),
      _ => _mediaLibraryService.GetImageFolder()
    };
    // The file id prefix keeps files with the same name apart, so id "f1" with "song.mp3" gives
    // "f1_song.mp3". GetFileName drops any folders from the stored name.
    return Path.Combine(folder, file.FileId + "_" + Path.GetFileName(file.OriginalFileName));
  }

  private async Task<SyncSnapshotResponse> SaveSnapshotAsync(CloudLibrarySnapshot snapshot, IReadOnlyList<CloudLibraryFileRef> files,
    CancellationToken cancellationToken, string? expectedSnapshotId = null)
  {
    // The snapshot is embedded as a JSON element next to a flat list of its file references;
    // expectedSnapshotId is passed along unchanged.
    var request = new SyncSnapshotSaveRequest(_authSessionStore.MachineId, WorkstationName, GetAppVersion(), 1,
      JsonSerializer.SerializeToElement(snapshot), files.Select(f => new SyncSnapshotFileReferenceRequest(f.FileId, f.OriginalFileName, f.MediaRole)).ToList(),
      string.Empty, expectedSnapshotId);
    return (await SendAsync<SyncSnapshotSaveResponse>(HttpMethod.Post, "sync/snapshots", request, cancellationToken).ConfigureAwait(false)).Snapshot;
  }

  /// <summary>
  /// Downloads a snapshot (the latest for a null id) with its media. The baseline keeps the cloud
  /// references; the returned library points at the downloaded files.
  /// </summary>
  private async Task<CloudRestoreResult> DownloadRevisionAsync(string? revisionId, IProgress<SboardProgress>? progress, CancellationToken cancellationToken)
  {
    var scope = GetSyncScope();
    // A null id fetches "latest"; any other id is put into the path as given.
    var response = await SendAsync<SyncSnapshotResponse>(HttpMethod.Get, revisionId is null ? "sync/snapshots/latest" : $"sync/snapshots/{revisionId}", null, cancellationToken).ConfigureAwait(false);
    var snapshot = JsonSerializer.Deserialize<CloudLibrarySnapshot>(response.SnapshotJson, JsonOptions)
                   ?? throw new InvalidDataException(DesktopText.Get("UI_The_cloud_library_is_empty_ddd058e2"));
    // A snapshot of another format is rejected before any file is downloaded.
    if (snapshot.FormatVersion != SnapshotFormatVersion)
      throw new InvalidDataException(DesktopText.Get("UI_Unsupported_cloud_library_format_8774bc22"));

    // Deduplicating by file id downloads a file shared by several references once and keeps the
    // progress total honest.
    var files = snapshot.Files.DistinctBy(f => f.FileId).ToList();
    var totalBytes = files.Sum(f => f.SizeBytes);
    long completedBytes = 0;
    var localPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var file in files)
    {
      // Files download one after another, and completedBytes carries the progress across them.
      localPaths[file.FileId] = await DownloadFileAsync(file, file.OriginalFileName, BuildDestinationPath(file), totalBytes, completedBytes, progress, cancellationToken).ConfigureAwait(false);
      completedBytes += file.SizeBytes;
    }

    var playlists = ClonePlaylists(snapshot.Playlists);
    RestoreCloudReferences(playlists, localPaths);
    Report(progress, DesktopText.Get("UI_Cloud_sync_complete_fed077a6"), 100);
    // The baseline stores the snapshot with cloud references and the server's snapshot id; the
    // import result holds the restored local paths.
    return new CloudRestoreResult(response.Revision, JsonSerializer.Serialize(new SyncBaseline(1, scope, response.Id, snapshot)),
      new SboardImportResult { Playlists = playlists, DmxLibrary = RestoreTimelineReferences(snapshot.DmxLibrary, localPaths) });
  }

  private static List<Playlist> ClonePlaylists(IEnumerable<Playlist> playlists)
    => JsonSerializer.Deserialize<List<Playlist>>(JsonSerializer.Serialize(playlists.ToList()))!;

  /// <summary>
  /// Three media slots per button. The file's role is the lower-cased MediaType name, while cover
  /// and action images are always "image".
  /// </summary>
  private static IEnumerable<(string Property, string? Path, string MediaRole)> MediaPaths(MediaButton button) =>
  [
    (nameof(MediaButton.FilePath), button.FilePath, button.MediaType.ToString().ToLowerInvariant()),
    (nameof(MediaButton.CoverImagePath), button.CoverImagePath, "image"),
    (nameof(MediaButton.ActionImagePath), button.ActionImagePath, "image")
  ];

  private static void SetMediaPath(MediaButton button, string property, string path)
    => typeof(MediaButton).GetProperty(property)!.SetValue(button, path);

  /// <summary>
  /// Every existing local media file of the playlists: idle images under the playlist id, button
  /// media under the button id.
  /// </summary>
  private static IEnumerable<CloudLocalFileCandidate> CollectLocalFiles(IEnumerable<Playlist> playlists)
  {
    foreach (var playlist in playlists)
    {
      // Idle images are keyed by the playlist id, which ApplyCloudReferences later uses to tell
      // them apart from button media.
      if (IsExistingLocalFile(playlist.IdleImagePath))
        yield return new(playlist.Id, nameof(Playlist.IdleImagePath), playlist.IdleImagePath!, "image", playlist.Name);
      foreach (var button in playlist.Buttons)
        foreach (var (property, path, mediaRole) in MediaPaths(button))
          if (IsExistingLocalFile(path))
            yield return new(button.Id, property, path!, mediaRole, button.Label);
    }
  }

  /// <summary>
  /// Points the playlists' media at the uploaded files and lists them; timeline candidates are
  /// left to the caller.
  /// </summary>
  private static IEnumerable<CloudLibraryFileRef> ApplyCloudReferences(List<Playlist> playlists, List<CloudLocalFileCandidate> candidates,
    Dictionary<string, SyncFileResponse> uploadedByPath)
  {
    // Button ids must be unique across all playlists, because ToDictionary throws on a duplicate.
    var buttons = playlists.SelectMany(p => p.Buttons).ToDictionary(b => b.Id);
    foreach (var candidate in candidates)
    {
      var playlist = playlists.FirstOrDefault(p => p.Id == candidate.ButtonId);
      // Candidates whose id matches neither a playlist nor a button, such as timeline videos, are
      // skipped here.
      if (playlist is null && !buttons.ContainsKey(candidate.ButtonId)) continue;
      // Every remaining candidate's path has an entry, since each unique path was either found on
      // the server or uploaded.
      var uploaded = uploadedByPath[candidate.SourcePath];
      // A playlist-id match means the idle image, the only media slot kept on the playlist itself.
      if (playlist is not null) playlist.IdleImagePath = ToCloudPath(uploaded.Id);
      else SetMediaPath(buttons[candidate.ButtonId], candidate.PropertyName, ToCloudPath(uploaded.Id));
      yield return new CloudLibraryFileRef(uploaded.Id!, uploaded.Sha256!, uploaded.OriginalFileName!, uploaded.ContentType, uploaded.SizeBytes,
        candidate.MediaRole, candidate.ButtonId, candidate.PropertyName);
    }
  }

  private static void RestoreCloudReferences(List<Playlist> playlists, Dictionary<string, string> localPaths)
  {
    foreach (var playlist in playlists)
    {
      if (TryReadCloudFileId(playlist.IdleImagePath, out var idleId) && localPaths.TryGetValue(idleId, out var idlePath))
        playlist.IdleImagePath = idlePath;
      foreach (var button in playlist.Buttons)
        foreach (var (property, path, _) in MediaPaths(button))
          if (TryReadCloudFileId(path, out var fileId) && localPaths.TryGetValue(fileId, out var localPath))
            SetMediaPath(button, property, localPath);
    }
  }

  private static DmxLibrarySnapshot RestoreTimelineReferences(DmxLibrarySnapshot? library, Dictionary<string, string> localPaths)
  {
    // A snapshot without a DMX library is restored as an empty version-1 library.
    library ??= new DmxLibrarySnapshot(1, [], []);
    return library with
    {
      Timelines = library.Timelines.Select(entry =>
        TryReadCloudFileId(entry.Timeline.ReferenceVideoPath, out var fileId) && localPaths.TryGetValue(fileId, out var path)
          ? entry with { Timeline = entry.Timeline with { ReferenceVideoPath = path } }
          : entry).ToList()
    };
  }

  private static async Task<string> CalculateSha256Async(string path, CancellationToken cancellationToken)
  {
    await using var stream = File.OpenRead(path);
    // The hash is streamed and returned as lower-case hex, which is the form sent to the file
    // check and upload calls.
    return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
  }

  private static void Report(IProgress<SboardProgress>? progress, string message, double percent) => progress?.Report(new SboardProgress(message, percent));

  private static string FormatBytes(long bytes) => AuthLimitViewModel.FormatFileSize(bytes);

  private static bool IsExistingLocalFile(string? path)
    => !string.IsNullOrWhiteSpace(path) && !path.StartsWith(CloudPathPrefix, StringComparison.OrdinalIgnoreCase) && File.Exists(path);

  /// <summary>
  /// The list holds lower-case extensions with the dot; the caller lower-cases before checking.
  /// </summary>
  private static bool IsAudioExtension(string extension) => extension is ".mp3" or ".wav" or ".flac" or ".aac" or ".wma" or ".m4a" or ".ogg";

  private static string ToCloudPath(string? fileId) => CloudPathPrefix + fileId;

  private static bool TryReadCloudFileId(string? path, out string fileId)
  {
    fileId = path is not null && path.StartsWith(CloudPathPrefix, StringComparison.OrdinalIgnoreCase) ? path[CloudPathPrefix.Length..] : string.Empty;
    return fileId.Length > 0;
  }

  private static bool IsIncomingShare(PlaylistShareResponse share, Guid userId)
    => share.OwnerId != userId && share.RecipientUserId == userId && share.Status == "accepted";

  /// <summary>
  /// Only an unshared local playlist with the share's playlist id counts as a match.
  /// </summary>
  private static bool MatchesShare(Playlist playlist, PlaylistShareResponse share) => playlist.Sharing is null && playlist.Id == share.PlaylistId;

  private static bool IsAdoptedShare(PlaylistShareResponse share, List<(Playlist Playlist, CloudSyncChoice Choice)> choices)
    => choices.Any(choice => MatchesShare(choice.Playlist, share));

  private static bool IsFromOwner(DmxSharedBundle bundle, HashSet<Guid> owners) => owners.Contains(bundle.OwnerId);
}
