/*
 * Outcome of login or refresh. A success carries the tokens, user and entitlements; a failure
 * carries only a message, leaving the other members at their defaults.
 */
using System.Collections.Generic;

namespace SoundBoard.Auth;

public class AuthResult
{
    public bool IsSuccess { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public AuthUser? User { get; init; }
    public IReadOnlyList<string> Entitlements { get; init; } = [];
    public SignedEntitlements? SignedEntitlements { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Replaces a null entitlement list with an empty array. The tokens and user are stored exactly
    /// as given.
    /// </summary>
    public static AuthResult Success(string accessToken, string refreshToken, AuthUser user, IReadOnlyList<string> entitlements, SignedEntitlements? signedEntitlements)
    {
        return new AuthResult
        {
            IsSuccess = true,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            User = user,
            Entitlements = entitlements ?? System.Array.Empty<string>(),
            SignedEntitlements = signedEntitlements
        };
    }

    /// <summary>
    /// Entitlements stays at its empty default, and the tokens and user stay null.
    /// </summary>
    public static AuthResult Failure(string message)
    {
        return new AuthResult
        {
            IsSuccess = false,
            ErrorMessage = message
        };
    }
}
