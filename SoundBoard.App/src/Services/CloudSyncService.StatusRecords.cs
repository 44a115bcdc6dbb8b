/*
 * Part of CloudSyncService: nested private records that only carry sync-status, file-check and
 * upload-start values, with no behavior of their own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    private sealed partial record CloudLibrarySnapshot
    {
    }

    /// <summary>
    /// Revision and snapshot time are nullable, and the last two parameters fall back to null and
    /// false when the constructor omits them.
    /// </summary>
    private sealed record SyncStatusResponse(
        bool CanSync,
        long StorageUsedBytes,
        long MaxStorageBytes,
        long? LatestRevision,
        DateTime? LatestSnapshotCreatedAtUtc,
        string Message,
        string? LatestDeviceName = null,
        bool SupportsMergeSync = false);

    private sealed record SyncFileCheckRequest(string Sha256);
    /// <summary>
    /// File is nullable, so a response may carry Exists without a file record.
    /// </summary>
    private sealed record SyncFileCheckResponse(bool Exists, SyncFileResponse? File);

    /// <summary>
    /// Total size is a long while the chunk size is an int.
    /// </summary>
    private sealed record SyncFileUploadStartRequest(
        string Sha256,
        string OriginalFileName,
        string ContentType,
        long SizeBytes,
        int ChunkSizeBytes);
}
