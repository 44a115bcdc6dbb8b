using SoundBoard.App.Services;

namespace SoundBoard.App.Models;

/// <summary>Progress of a .sboard export, import or cloud transfer: a message and a percentage (0-100).</summary>
public sealed record SboardProgress(string Message, double Percent);

/// <summary>What a .sboard import brought in.</summary>
public class SboardImportResult
{
    public List<Playlist> Playlists { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public DmxLibrarySnapshot? DmxLibrary { get; set; }
}

/// <summary>A media file of a .sboard package whose name is already taken by another file in the library.</summary>
public sealed record SboardFileConflict(string FileName, string ExistingFilePath, long ExistingSize, long IncomingSize);

/// <summary>The answer to a <see cref="SboardFileConflict"/>; ApplyToAll repeats it for the rest of the import.</summary>
public sealed record SboardFileConflictDecision(SboardFileConflictResolution Resolution, bool ApplyToAll = false);

public sealed record CloudBackupResult(long Revision, int FileCount, long Bytes);

public sealed record CloudRestoreResult(long Revision, string BaselineJson, SboardImportResult ImportResult);

public sealed record CloudSyncStatus(bool CanSync, long StorageUsedBytes, long MaxStorageBytes, long? LatestRevision, DateTime? LatestSnapshotCreatedAtUtc, string Message, string? LatestDeviceName);

public sealed record ToastNotification(string Message, ToastType Type, int DurationSeconds);

/// <summary>A display; Index is what ISecondaryWindowService.Open expects.</summary>
public sealed record ScreenInfo(int Index, string Name, bool IsPrimary);

public sealed record AppUpdateInfo(string Version, string InstallerUrl, string Sha256);

/// <summary>One audio track that plays now.</summary>
public sealed record ActiveAudioTrackInfo(string FilePath, double PositionSeconds, double DurationSeconds);

/// <summary>The print window names the styles Text and Clean; the service draws Classic (text header) and Graphic.</summary>
public enum BingoPrintStyle
{
    Classic,
    Graphic,
    Text = Classic,
    Clean = Graphic
}
