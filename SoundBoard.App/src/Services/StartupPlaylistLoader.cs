/*
 * Loads playlists on a thread-pool thread, flags each button whose non-empty file path no longer
 * exists, and rebuilds each playlist's ButtonIds from its Buttons in order.
 */
using System.IO;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public static class StartupPlaylistLoader
{
    public static Task<List<Playlist>> LoadAsync(IPlaylistsService service) => Task.Run(() =>
    {
        var playlists = service.Load();
        foreach (var playlist in playlists)
        {
            foreach (var button in playlist.Buttons)
                button.HasMissingFile = !string.IsNullOrEmpty(button.FilePath) && !File.Exists(button.FilePath);
            playlist.ButtonIds = playlist.Buttons.Select(button => button.Id).ToList();
        }
        return playlists;
    });
}
