/*
 * User profile fields copied from API replies; any of them may be null, because every reply field
 * is optional.
 */
namespace SoundBoard.Auth;

public class AuthUser
{
    public string? Id { get; init; }
    public string? DisplayName { get; init; }
    public string? AvatarUrl { get; init; }
    public string? Email { get; init; }
    public string? Role { get; init; }
    public string? Plan { get; init; }
    public string? PlanDisplayName { get; init; }
    public DateTime? PlanExpiresAtUtc { get; init; }
}
