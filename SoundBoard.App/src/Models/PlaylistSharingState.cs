using SoundBoard.Auth;

namespace SoundBoard.App.Models;

/// <summary>
/// A playlist received through sharing: whose it is, on which account scope it was received, what
/// the recipient may edit and which DMX timelines came with it. Inactive once the share is gone.
/// PlaylistId holds the id of the share (invite) the playlist came through.
/// </summary>
public sealed record PlaylistSharingState(Guid PlaylistId, Guid OwnerId, string OwnerEmail, string Scope, bool CanEditPlaylist, bool CanEditTimelines, List<Guid> TimelineIds, bool IsActive)
{
    /// <summary>A playlist the current user owns is no shared copy: its sharing state is dropped.</summary>
    public static void RestoreOwnerAccess(Playlist? playlist, Guid currentUserId)
    {
        if (playlist?.Sharing is { } sharing && currentUserId != Guid.Empty && sharing.OwnerId == currentUserId)
            playlist.Sharing = null;
    }

    /// <summary>
    /// Re-derives IsActive and the edit rights of a received playlist from the accepted shares to
    /// the current user; returns whether anything changed.
    /// </summary>
    public static bool RefreshPermissions(Playlist playlist, Guid currentUserId, string scope, IReadOnlyList<PlaylistShareResponse> shares)
    {
        if (playlist.Sharing is not { } current || current.Scope != scope || current.OwnerId == currentUserId) return false;
        var accepted = shares.Where(s => s.OwnerId == current.OwnerId && s.Id == current.PlaylistId && s.RecipientUserId == currentUserId && s.Status == "accepted").ToList();
        var refreshed = current with
        {
            IsActive = accepted.Count > 0,
            CanEditPlaylist = accepted.Any(s => s.Permissions.CanEditPlaylist),
            CanEditTimelines = accepted.Any(s => s.Permissions.CanEditTimelines)
        };
        if (refreshed.IsActive == current.IsActive && refreshed.CanEditPlaylist == current.CanEditPlaylist && refreshed.CanEditTimelines == current.CanEditTimelines) return false;
        playlist.Sharing = refreshed;
        return true;
    }
}
