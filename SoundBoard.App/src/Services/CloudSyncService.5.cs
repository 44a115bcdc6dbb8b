/*
 * Declares private data-only records for the sync service's file upload and snapshot save
 * messages, as one part of the partial CloudSyncService class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SoundBoard.App;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    private sealed partial record SyncFileUploadSessionResponse;

    /// <summary>
    /// Reports one upload's progress as UploadedBytes against the SizeBytes total, with a Status
    /// string.
    /// </summary>
    private sealed record SyncFileChunkResponse(
        string UploadId,
        long UploadedBytes,
        long SizeBytes,
        string Status);

    /// <summary>
    /// Pairs the stored file record with its upload session's final state.
    /// </summary>
    private sealed record SyncFileUploadCompleteResponse(
        SyncFileResponse File,
        SyncFileUploadSessionResponse Upload);

    private sealed record SyncFileResponse(
        string Id,
        string Sha256,
        string OriginalFileName,
        string ContentType,
        long SizeBytes);

    /// <summary>
    /// SnapshotJson stays a JsonElement, so snapshot content keeps no fixed shape;
    /// ExpectedSnapshotId is null unless given.
    /// </summary>
    private sealed record SyncSnapshotSaveRequest(
        string MachineId,
        string DeviceName,
        string AppVersion,
        int SchemaVersion,
        JsonElement SnapshotJson,
        IReadOnlyList<SyncSnapshotFileReferenceRequest> FileReferences,
        string Note,
        string? ExpectedSnapshotId = null);

    private sealed partial record SyncSnapshotFileReferenceRequest(
        string FileId,
        string LogicalPath,
        string MediaRole);

    /// <summary>
    /// Carries the saved snapshot plus the count of orphan files pruned.
    /// </summary>
    private sealed record SyncSnapshotSaveResponse(
        SyncSnapshotResponse Snapshot,
        int PrunedOrphanFileCount);
}
