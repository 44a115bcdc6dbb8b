/*
 * Loads and saves the whole playlist list and exposes its file path.
 */
using System.Collections.Generic;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public interface IPlaylistsService
{
    List<Playlist> Load();
    void Save(List<Playlist> playlists);
    string PlaylistsFilePath { get; }
}
