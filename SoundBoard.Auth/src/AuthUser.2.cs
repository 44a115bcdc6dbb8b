/*
 * Profile data copied from login, refresh and profile replies. Any property may be null when the
 * server omits it.
 */
using System;

namespace SoundBoard.Auth;

public class AuthUser
{
    public string? Id { get; init; }
    public string? DisplayName { get; init; }
    public string? AvatarUrl { get; init; }
    public string? Email { get; init; }
    public string? Role { get; init; }
    public string? Plan { get; init; }
    public DateTime? PlanExpiresAtUtc { get; init; }
}
