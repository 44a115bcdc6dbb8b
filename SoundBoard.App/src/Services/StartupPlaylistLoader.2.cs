using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public static class StartupPlaylistLoader
{
    public static Task<List<Playlist>> LoadAsync(IPlaylistsService service) =>
        Task.Run(() =>
        {
            // Runs on a worker thread so file-existence checks do not block the UI at startup.
            var playlists = service.Load();
            foreach (var playlist in playlists)
            {
                foreach (var button in playlist.Buttons)
                    button.HasMissingFile = !string.IsNullOrEmpty(button.FilePath) && !File.Exists(button.FilePath);
                // The order list is rebuilt from the buttons as loaded.
                playlist.ButtonIds = playlist.Buttons.Select(button => button.Id).ToList();
            }
            return playlists;
        });
}
