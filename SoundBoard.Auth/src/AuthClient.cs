/*
 * Declares immutable records for the result of a Google sign-in and for the requests, responses
 * and content used when sharing a playlist with another user by email.
 */
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Text.Json;

namespace SoundBoard.Auth;

public sealed record GoogleAuthResult(
    string Status,
    string? Email = null,
    AuthResult? Session = null,
    string? Error = null);

public sealed record PlaylistSharePermissions(bool CanEditPlaylist, bool CanEditTimelines)
{
    /// <summary>
    /// Timeline editing is valid only together with playlist editing: (true, true), (true, false)
    /// and (false, false) pass, while (false, true) fails.
    /// </summary>
    public bool IsValid => !CanEditTimelines || CanEditPlaylist;
}

public sealed record PlaylistShareInviteRequest(
    string Email,
    PlaylistSharePermissions Permissions);

public sealed record PlaylistShareResponse(
    Guid Id,
    Guid OwnerId,
    string OwnerEmail,
    Guid PlaylistId,
    string PlaylistName,
    string RecipientEmail,
    Guid? RecipientUserId,
    string Status,
    PlaylistSharePermissions Permissions,
    string? OwnerAvatarUrl = null,
    string? RecipientAvatarUrl = null,
    string? OwnerDisplayName = null,
    string? RecipientDisplayName = null,
    string ResourceKind = "playlist",
    bool IsInherited = false);

/// <summary>
/// Playlist, timelines and files stay raw JSON elements, tied to one snapshot and revision.
/// </summary>
public sealed record SharedPlaylistContent(
    Guid SnapshotId,
    long Revision,
    PlaylistShareResponse Share,
    JsonElement Playlist,
    JsonElement Timelines,
    JsonElement Files);
