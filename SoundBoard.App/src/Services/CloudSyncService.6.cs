/*
 * Declares private record shapes that the partial CloudSyncService uses for backend replies,
 * stored baselines and shared-sync results.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.Auth;
using SoundBoard.Models;

namespace SoundBoard.App.Services;

/// <summary>
/// Sends and receives board snapshots from the backend storage system.
/// </summary>
public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// Snapshot and file references stay as JsonElement, so their JSON is held as-is rather than
    /// bound to a fixed type here.
    /// </summary>
    private sealed record SyncSnapshotResponse(
        string Id,
        long Revision,
        int SchemaVersion,
        JsonElement SnapshotJson,
        JsonElement FileRefs,
        string Note,
        DateTime CreatedAtUtc);

    /// <summary>
    /// The attribute binds the JSON property "message" to Message.
    /// </summary>
    private sealed record ErrorResponse([property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message);

    /// <summary>
    /// Revisions arrive wrapped in an Items list.
    /// </summary>
    private sealed record RevisionList(List<CloudRevision> Items);

    private sealed record SyncBaseline(int Version, string Scope, string SnapshotId, CloudSyncService.CloudLibrarySnapshot Snapshot);

    /// <summary>
    /// Removed entries are keyed by scope and id together, so one Guid in two scopes counts as two
    /// distinct entries.
    /// </summary>
    private sealed record SharedDmxResult(DmxLibrarySnapshot Library, List<SharedDmxState> State, HashSet<(string Scope, Guid Id)> Removed);

    private sealed record SharedBaseline(string Scope, SharedPlaylistContent Content, Dictionary<string, string> LocalFiles);

    private sealed record SharedSyncResult(List<Playlist> Playlists, List<DmxLibraryEntry> Timelines, Dictionary<string, string> Receipts);
}
