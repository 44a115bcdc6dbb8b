using System.Security.Cryptography;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

/// <summary>
/// The media library: the data folder, whose Audio, Video and Image folders hold copies of the
/// files that buttons play.
/// </summary>
public class MediaLibraryService : IMediaLibraryService
{
    private readonly string _root;

    public MediaLibraryService(string? dataFolder = null) => _root = dataFolder ?? SettingsService.DefaultDataFolder;

    public string GetLibraryRoot() => _root;
    public string GetAudioFolder() => Path.Combine(_root, "Audio");
    public string GetVideoFolder() => Path.Combine(_root, "Video");
    public string GetImageFolder() => Path.Combine(_root, "Image");

    /// <summary>
    /// The copy keeps the file's name; a file of that name with other content gets " (2)" and so
    /// on, while the same content is shared by the buttons that add it.
    /// </summary>
    public string AddFile(string sourceFilePath, bool normalizeMp3 = true)
    {
        var folder = Path.GetExtension(sourceFilePath).ToLowerInvariant() switch
        {
            ".mp4" or ".avi" or ".mkv" or ".mov" or ".wmv" or ".flv" or ".webm" => GetVideoFolder(),
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" => GetImageFolder(),
            _ => GetAudioFolder()
        };
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(sourceFilePath);
        var extension = Path.GetExtension(sourceFilePath);
        var target = Path.Combine(folder, name + extension);
        for (int copy = 2; File.Exists(target); copy++)
        {
            if (Hash(target).SequenceEqual(Hash(sourceFilePath))) return target;
            target = Path.Combine(folder, $"{name} ({copy}){extension}");
        }
        File.Copy(sourceFilePath, target);
        return target;
    }

    public bool FileExists(string libraryFilePath) => File.Exists(libraryFilePath);

    /// <summary>Deletes only files of the library's media folders, never a file elsewhere.</summary>
    public void DeleteFile(string libraryFilePath)
    {
        if (MediaFiles().Contains(Path.GetFullPath(libraryFilePath), StringComparer.OrdinalIgnoreCase))
            File.Delete(libraryFilePath);
    }

    /// <summary>Media files no button (media, cover or action image) and no playlist idle image refers to.</summary>
    public IEnumerable<string> GetOrphanedFiles(IEnumerable<Playlist> activePlaylists)
    {
        var used = activePlaylists
            .SelectMany(p => p.Buttons.SelectMany(b => new[] { b.FilePath, b.CoverImagePath, b.ActionImagePath }).Append(p.IdleImagePath))
            .Where(path => !string.IsNullOrEmpty(path))
            .Select(path => Path.GetFullPath(path!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return MediaFiles().Where(file => !used.Contains(file)).ToList();
    }

    public void CleanupOrphanedFiles(IEnumerable<Playlist> activePlaylists)
    {
        foreach (var file in GetOrphanedFiles(activePlaylists))
            File.Delete(file);
    }

    private IEnumerable<string> MediaFiles() => new[] { GetAudioFolder(), GetVideoFolder(), GetImageFolder() }
        .Where(Directory.Exists)
        .SelectMany(Directory.EnumerateFiles)
        .Select(Path.GetFullPath);

    private static byte[] Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }
}
