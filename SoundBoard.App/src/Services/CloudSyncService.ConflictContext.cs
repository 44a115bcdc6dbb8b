/*
 * Resolves the playlist name and a local image path for a synced button that is in conflict, so
 * both can be shown. Candidate image properties are tried in a fixed order. Each one uses an
 * existing file on the local matching button if there is one, or else downloads the cloud file it
 * references. The first usable path wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    private sealed partial record SharedSyncResult
    {
    }

    private async Task<CloudSyncConflictContext> BuildConflictContextAsync(
        CloudSyncEntity entity,
        CloudLibrarySnapshot snapshot,
        bool isLocal,
        List<Playlist> localPlaylists,
        CancellationToken ct)
    {
        // A missing entity or snapshot yields null rather than a context with a null path.
        if (entity == null || snapshot == null)
            return null;

        Guid owner = entity.Payload.GetProperty("PlaylistId").GetGuid();
        // The name comes from the cloud snapshot, not from local playlists.
        String playlistName = snapshot.Playlists.FirstOrDefault(p => p.Id == owner)?.Name ?? DesktopText.Get("UI_Unknown_playlist_1c2d7bc8");
        MediaButton button = entity.Payload.GetProperty("Button")
            .Deserialize<MediaButton>();
        // The local counterpart is matched by button id across all playlists, and the first match
        // wins.
        MediaButton local = isLocal
            ? localPlaylists.SelectMany(p => p.Buttons)
                .FirstOrDefault(b => b.Id == button.Id)
            : null;
        // Candidates are tried in order. For an audio button this means cover then action image;
        // an image button also tries its own file in between.
        List<string> media = new()
        {
            nameof(MediaButton.CoverImagePath)
        };
        if (button.MediaType == MediaType.Image)
            media.Add(nameof(MediaButton.FilePath));
        media.Add(nameof(MediaButton.ActionImagePath));

        foreach (String property in media)
        {
            PropertyInfo p = typeof(MediaButton).GetProperty(property);
            String cached = local == null
                ? null
                : p.GetValue(local) as String;
            // An existing file on disk is preferred over downloading the same property.
            if (cached is not null && File.Exists(cached))
                return new(playlistName, cached);

            String raw = p.GetValue(button) as String;
            // Values that are not cloud file references are skipped.
            if (raw is null ||
                !TryReadCloudFileId(raw, out String fileId))
                continue;

            CloudLibraryFileRef file = snapshot.Files
                .FirstOrDefault(f => f.FileId == fileId);
            if (file is null)
                continue;

            try
            {
                String path = await DownloadFileAsync(
                    file,
                    file.OriginalFileName,
                    BuildDestinationPath(file),
                    file.SizeBytes,
                    cancellationToken: ct);
                return new(playlistName, path);
            }
            catch (OperationCanceledException) when (
                ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (
                ex is IOException or InvalidOperationException or
                    HttpRequestException or OperationCanceledException)
            { }
        }

        // The playlist name is still returned when no image could be resolved.
        return new(playlistName, null);
    }
}
