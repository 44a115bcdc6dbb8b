/*
 * Declares private nested records for cloud sync: a reference to a stored library file, and the
 * request and response shapes for sync status, file existence checks by SHA-256 hash, and starting
 * a chunked upload.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// Links one file, known by id and hash, to a button id and a property name.
    /// </summary>
    private sealed record CloudLibraryFileRef(
        string FileId,
        string Sha256,
        string OriginalFileName,
        string ContentType,
        long SizeBytes,
        string MediaRole,
        Guid ButtonId,
        string PropertyName);

    /// <summary>
    /// The last two parameters have defaults, so construction may omit them, giving null and false.
    /// </summary>
    private sealed record SyncStatusResponse(
        bool CanSync,
        long StorageUsedBytes,
        long MaxStorageBytes,
        long? LatestRevision,
        DateTime? LatestSnapshotCreatedAtUtc,
        string Message,
        string LatestDeviceName = null,
        bool SupportsMergeSync = false);

    private sealed record SyncFileCheckRequest(string Sha256);

    private sealed record SyncFileCheckResponse(bool Exists, SyncFileResponse File);

    /// <summary>
    /// File size is a long while the chunk size is an int.
    /// </summary>
    private sealed record SyncFileUploadStartRequest(
        string Sha256,
        string OriginalFileName,
        string ContentType,
        long SizeBytes,
        int ChunkSizeBytes);

    private sealed partial record SyncFileUploadSessionResponse(
        string UploadId,
        string Sha256,
        long UploadedBytes,
        long SizeBytes,
        int ChunkSizeBytes,
        string Status,
        bool AlreadyExists,
        SyncFileResponse File);
}
