using System.Text.Json;
using SoundBoard.Auth;

namespace SoundBoard.App.Services;

public sealed record SharedDmxState(string Scope, Guid OwnerId, string Kind, Guid Id,
    bool CanEdit, bool Active, JsonElement Baseline, bool RemovedByRevocation = false);

public static class SharedDmxStateStore
{
    public static string PathFor(string root) => Path.Combine(root, "dmx", "shared-assets.json");

    public static List<SharedDmxState> Load(string root)
    {
        if (!File.Exists(PathFor(root))) return [];
        return JsonSerializer.Deserialize<List<SharedDmxState>>(File.ReadAllText(PathFor(root))) ?? [];
    }

    public static void Save(string root, List<SharedDmxState> state) =>
        DmxTimelineStore.Save(PathFor(root), JsonSerializer.Serialize(state));

    /// <summary>
    /// Recomputes Active and CanEdit for assets received in this scope from accepted catalogue
    /// shares. The file is rewritten only when some entry changed; the return value reports that.
    /// </summary>
    public static bool RefreshPermissions(string root, Guid userId, string scope,
        IReadOnlyList<CloudPlaylistSummary> catalogue)
    {
        var states = Load(root);
        var changed = false;
        for (var i = 0; i < states.Count; i++)
        {
            var current = states[i];
            if (current.Scope != scope || current.OwnerId == userId) continue;
            // Both the resource and each share must match owner, kind and id, so a share listed
            // under another resource cannot grant access.
            var grants = catalogue.Where(r => !r.IsOwner && r.OwnerId == current.OwnerId &&
                r.ResourceKind == current.Kind && r.PlaylistId == current.Id)
                .SelectMany(r => r.Shares)
                .Where(s => s.OwnerId == current.OwnerId && s.RecipientUserId == userId &&
                    s.ResourceKind == current.Kind && s.PlaylistId == current.Id &&
                    s.Status == "accepted").ToList();
            var updated = current with
            {
                Active = grants.Count > 0,
                CanEdit = grants.Any(s => s.Permissions.CanEditPlaylist)
            };
            // Record equality skips entries whose flags did not change.
            if (updated == current) continue;
            states[i] = updated;
            changed = true;
        }
        if (changed) Save(root, states);
        return changed;
    }

    /// <summary>Removes shared-asset state owned by the given user.</summary>
    public static void RestoreOwnerAccess(string root, Guid userId)
    {
        // Guid.Empty is treated as no user.
        if (userId == Guid.Empty) return;
        var states = Load(root);
        if (states.RemoveAll(s => s.OwnerId == userId) > 0) Save(root, states);
    }
}
