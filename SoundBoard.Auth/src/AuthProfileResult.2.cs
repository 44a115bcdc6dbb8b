/*
 * Outcome of a profile request. It either holds a user and entitlements, or an error message plus
 * flags that tell an unauthorized token apart from a connection failure.
 */
using System.Collections.Generic;

namespace SoundBoard.Auth;

public class AuthProfileResult
{
    public bool IsSuccess { get; init; }
    public AuthUser? User { get; init; }
    public IReadOnlyList<string> Entitlements { get; init; } = [];
    public SignedEntitlements? SignedEntitlements { get; init; }
    public bool IsUnauthorized { get; init; }
    public bool IsConnectionFailure { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// A null entitlement list is replaced with an empty array, so callers can iterate Entitlements
    /// without a null check.
    /// </summary>
    public static AuthProfileResult Success(AuthUser user, IReadOnlyList<string> entitlements, SignedEntitlements? signedEntitlements)
    {
        return new AuthProfileResult
        {
            IsSuccess = true,
            User = user,
            Entitlements = entitlements ?? System.Array.Empty<string>(),
            SignedEntitlements = signedEntitlements
        };
    }

    /// <summary>
    /// Both flags default to false, which marks a plain HTTP or content failure.
    /// </summary>
    public static AuthProfileResult Failure(string message, bool isUnauthorized = false, bool isConnectionFailure = false)
    {
        return new AuthProfileResult
        {
            IsSuccess = false,
            IsUnauthorized = isUnauthorized,
            IsConnectionFailure = isConnectionFailure,
            ErrorMessage = message
        };
    }
}
