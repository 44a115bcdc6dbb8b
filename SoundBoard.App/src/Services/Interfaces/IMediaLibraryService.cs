/*
 * Manages the media library. It adds a source file, optionally normalizing MP3 files, and returns
 * the library path. It checks for and deletes files, exposes the folder for each media type, and
 * lists or removes files that no given playlist references.
 */
using System.Collections.Generic;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

public interface IMediaLibraryService
{
    string AddFile(string sourceFilePath, bool normalizeMp3 = true);
    bool FileExists(string libraryFilePath);
    void DeleteFile(string libraryFilePath);
    string GetLibraryRoot();
    string GetAudioFolder();
    string GetVideoFolder();
    string GetImageFolder();
    IEnumerable<string> GetOrphanedFiles(IEnumerable<Playlist> activePlaylists);
    void CleanupOrphanedFiles(IEnumerable<Playlist> activePlaylists);
}
