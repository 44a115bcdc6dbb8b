/*
 * Immutable summary of one cloud playlist with its owner, ownership flag and share list.
 */
namespace SoundBoard.Auth;

/// <summary>
/// Owner avatar and display name default to null, and ResourceKind defaults to "playlist".
/// </summary>
public sealed record CloudPlaylistSummary(
    Guid OwnerId,
    string OwnerEmail,
    Guid PlaylistId,
    string Name,
    bool IsOwner,
    IReadOnlyList<PlaylistShareResponse> Shares,
    string? OwnerAvatarUrl = null,
    string? OwnerDisplayName = null,
    string ResourceKind = "playlist");
