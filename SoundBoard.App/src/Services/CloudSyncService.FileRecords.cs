/*
 * Defines private nested records for file upload sessions, chunk progress, upload completion and
 * file metadata, plus the request body for saving a snapshot with its file references. The
 * completion record wraps both a file and a session, and the session record can itself carry a
 * file.
 */
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using System.Windows;

namespace SoundBoard.App.Services
{
    public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
    {
        private sealed partial record SyncFileUploadSessionResponse(
            string? UploadId,
            string? Sha256,
            long UploadedBytes,
            long SizeBytes,
            int ChunkSizeBytes,
            string? Status,
            bool AlreadyExists,
            SyncFileResponse? File);

        /// <summary>
        /// Progress is reported as UploadedBytes against SizeBytes.
        /// </summary>
        private sealed record SyncFileChunkResponse(
            string? UploadId,
            long UploadedBytes,
            long SizeBytes,
            string? Status);

        /// <summary>
        /// Both parts are nullable, so callers must check each before reading it.
        /// </summary>
        private sealed record SyncFileUploadCompleteResponse(
            SyncFileResponse? File,
            SyncFileUploadSessionResponse? Upload);

        /// <summary>
        /// Only SizeBytes is non-nullable, so System.Text.Json leaves it at 0 when the JSON omits
        /// it.
        /// </summary>
        private sealed record SyncFileResponse(
            string? Id,
            string? Sha256,
            string? OriginalFileName,
            string? ContentType,
            long SizeBytes);

        /// <summary>
        /// SnapshotJson is a JsonElement, so it serializes as embedded JSON rather than as a quoted
        /// string; ExpectedSnapshotId may be omitted and then stays null.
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
    }
}
