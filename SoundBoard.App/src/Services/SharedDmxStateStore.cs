/*
 * Persists per-user state for received shared DMX assets in dmx/shared-assets.json under a root
 * folder. RefreshPermissions recomputes each received entry's Active and CanEdit flags from the
 * cloud catalogue and writes the file only when something changed. RestoreOwnerAccess drops the
 * entries the user owns.
 */
using System.Text.Json;
using SoundBoard.Auth;

namespace SoundBoard.App.Services;

/// <summary>
/// Value equality of this record is how RefreshPermissions detects a change.
/// </summary>
public sealed record SharedDmxState(string Scope, Guid OwnerId, string Kind, Guid Id, bool CanEdit, bool Active, JsonElement Baseline, bool RemovedByRevocation = false);

public static class SharedDmxStateStore
{
    public static string PathFor(string root) => Path.Combine(root, "dmx", "shared-assets.json");
    /// <summary>
    /// A missing file, or a file holding JSON null, loads as an empty list.
    /// </summary>
    public static List<SharedDmxState> Load(string root) => File.Exists(PathFor(root)) ? JsonSerializer.Deserialize<List<SharedDmxState>>(File.ReadAllText(PathFor(root))) ?? [] : [];
    public static void Save(string root, List<SharedDmxState> state) => DmxTimelineStore.Save(PathFor(root), JsonSerializer.Serialize(state));

    public static bool RefreshPermissions(string root, Guid userId, string scope, IReadOnlyList<CloudPlaylistSummary> catalogue)
    {
        var state = Load(root);
        var changed = false;
        for (var i = 0; i < state.Count; i++)
        {
            var current = state[i];
            if (current.Scope != scope || current.OwnerId == userId) continue;
            // A share counts only if both the resource and the share match the entry's owner, kind
            // and id, the user is the recipient, and the status is "accepted". For example, a
            // pending invite leaves Active false.
            var shares = catalogue.Where(r => !r.IsOwner && r.OwnerId == current.OwnerId && r.ResourceKind == current.Kind && r.PlaylistId == current.Id)
                .SelectMany(r => r.Shares)
                .Where(s => s.OwnerId == current.OwnerId && s.RecipientUserId == userId && s.ResourceKind == current.Kind && s.PlaylistId == current.Id && s.Status == "accepted")
                .ToList();
            // CanEdit is true if any matching accepted share grants playlist editing.
            var refreshed = current with { Active = shares.Count > 0, CanEdit = shares.Any(s => s.Permissions.CanEditPlaylist) };
            if (refreshed != current) { state[i] = refreshed; changed = true; }
        }
        if (changed) Save(root, state);
        return changed;
    }

    public static void RestoreOwnerAccess(string root, Guid userId)
    {
        // An empty user id is ignored, so no entries are removed.
        if (userId == Guid.Empty) return;
        var state = Load(root);
        if (state.RemoveAll(s => s.OwnerId == userId) > 0) Save(root, state);
    }
}
