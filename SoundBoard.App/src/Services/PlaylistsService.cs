using System.Text.Json;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>Keeps the playlists as playlists.json in the data folder, in the format a cloud sync commits.</summary>
public class PlaylistsService : IPlaylistsService
{
    public PlaylistsService(string? dataFolder = null) => PlaylistsFilePath = Path.Combine(dataFolder ?? SettingsService.DefaultDataFolder, "playlists.json");

    public string PlaylistsFilePath { get; }

    /// <summary>
    /// No file yet gives no playlists. A damaged file throws and is left untouched, so the caller
    /// can refuse to save over it.
    /// </summary>
    public List<Playlist> Load()
    {
        // A cloud write interrupted by a crash is rolled back before the playlists are read.
        CloudSyncLocalCommit.Recover(PlaylistsFilePath);
        return File.Exists(PlaylistsFilePath)
            ? JsonSerializer.Deserialize<List<Playlist>>(File.ReadAllText(PlaylistsFilePath), JsonConfig.JsonOptions)
                ?? throw new InvalidDataException(PlaylistsFilePath)
            : [];
    }

    public void Save(List<Playlist> playlists)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PlaylistsFilePath)!);
        DmxTimelineStore.Save(PlaylistsFilePath, JsonSerializer.Serialize(playlists, JsonConfig.JsonOptions));
    }
}
