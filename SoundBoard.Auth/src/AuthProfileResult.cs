/*
 * Outcome of a profile lookup: a user and entitlements on success, or an error whose flags
 * separate a rejected token from a failed connection.
 */
namespace SoundBoard.Auth;

public class AuthProfileResult
{
    public bool IsSuccess { get; init; }
    public AuthUser? User { get; init; }
    public IReadOnlyList<string> Entitlements { get; init; } = Array.Empty<string>();
    public SignedEntitlements? SignedEntitlements { get; init; }
    public bool IsUnauthorized { get; init; }
    public bool IsConnectionFailure { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Null entitlements become an empty array, so callers can enumerate without null checks.
    /// </summary>
    public static AuthProfileResult Success(AuthUser user, IReadOnlyList<string>? entitlements, SignedEntitlements? signedEntitlements)
        => new()
        {
            IsSuccess = true,
            User = user,
            Entitlements = entitlements ?? Array.Empty<string>(),
            SignedEntitlements = signedEntitlements
        };

    /// <summary>
    /// A failure leaves User and SignedEntitlements null and Entitlements empty.
    /// </summary>
    public static AuthProfileResult Failure(string message, bool isUnauthorized = false, bool isConnectionFailure = false)
        => new()
        {
            IsSuccess = false,
            IsUnauthorized = isUnauthorized,
            IsConnectionFailure = isConnectionFailure,
            ErrorMessage = message
        };
}
