/*
 * Tracks whether sharing changes need a sync, either from local actions passed to RecordChange or
 * from differences between successive catalogue snapshots passed to Observe. RequiresSync is only
 * ever set to true here.
 */
using SoundBoard.Auth;

namespace SoundBoard.App.Services;

public sealed class SharingSyncChanges
{
    /// <summary>
    /// Stays null until the first Observe call, so the first snapshot never triggers a sync.
    /// </summary>
    private HashSet<(string Kind, Guid Playlist, Guid Owner, Guid Id, string Status, bool CanEdit, bool CanDmx)>? _previous;
    public bool RequiresSync { get; private set; }

    public void RecordChange(string action, string previousStatus = "", bool permissionsChanged = true)
    {
        // Leaving triggers a sync only if the share had been accepted, and a permission edit only
        // when the permissions actually changed.
        if (action is "invite" or "accept" or "revoke" || action == "leave" && previousStatus == "accepted" ||
            action == "permissions" && permissionsChanged) RequiresSync = true;
    }

    // Detects deletion/unmapping by another client without local persistent memory.
    public void Observe(IEnumerable<CloudPlaylistSummary> resources, Guid userId)
    {
        // Collects pending or accepted shares the user owns and accepted shares the user received,
        // together with their permission flags, so a change in permissions also counts as a
        // difference.
        var shares = resources.SelectMany(r => r.Shares.Where(s => s.OwnerId == userId && s.Status is "pending" or "accepted" ||
            s.RecipientUserId == userId && s.Status == "accepted").Select(s =>
            (s.ResourceKind, s.PlaylistId, s.OwnerId, s.Id, s.Status, s.Permissions.CanEditPlaylist, s.Permissions.CanEditTimelines))).ToHashSet();
        if (_previous is not null && !_previous.SetEquals(shares)) RequiresSync = true;
        _previous = shares;
    }
}
