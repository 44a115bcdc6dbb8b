/*
 * Declares the private record types that the partial sync service uses as plain data carriers: a
 * save result wrapping one snapshot record plus a count, the snapshot record with raw JSON
 * payloads, an error body, a revision list, and baseline and result records that pair a scope
 * string with library content. None of them hold logic, and being nested and private, they are
 * visible only inside the service.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.Auth;

namespace SoundBoard.App.Services
{
    public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
    {
        private sealed partial record SyncSnapshotFileReferenceRequest
        {
        }

        private sealed record SyncSnapshotSaveResponse(
            SyncSnapshotResponse Snapshot,
            int PrunedOrphanFileCount);

        /// <summary>
        /// SnapshotJson and FileRefs stay as JsonElement, so their contents are kept as undecoded
        /// JSON rather than being bound to typed models.
        /// </summary>
        private sealed record SyncSnapshotResponse(
            string Id,
            long Revision,
            int SchemaVersion,
            JsonElement SnapshotJson,
            JsonElement FileRefs,
            string? Note,
            DateTime CreatedAtUtc);

        /// <summary>
        /// The attribute binds Message to the lowercase "message" JSON key whatever naming policy
        /// the serializer uses, and a body without that key leaves Message null.
        /// </summary>
        private sealed record ErrorResponse([property: System.Text.Json.Serialization.JsonPropertyName("message")] string? Message);

        private sealed record RevisionList(List<CloudRevision> Items);

        private sealed record SyncBaseline(
            int Version,
            string Scope,
            string? SnapshotId,
            CloudLibrarySnapshot Snapshot);

        /// <summary>
        /// Removed holds (Kind, Id) pairs, so a timeline and a profile with the same id stay
        /// distinct.
        /// </summary>
        private sealed partial record SharedDmxResult(
            DmxLibrarySnapshot Library,
            List<SharedDmxState> State,
            HashSet<(string Kind, Guid Id)> Removed);

        private sealed record SharedBaseline(
            string Scope,
            SharedPlaylistContent Content,
            Dictionary<string, string> LocalFiles);

        private sealed partial record SharedSyncResult(
            List<Playlist> Playlists,
            List<DmxLibraryEntry> Timelines,
            Dictionary<string, string> Receipts);
    }
}
