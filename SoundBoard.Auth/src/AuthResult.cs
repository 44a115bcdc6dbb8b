/*
 * Outcome of a login or refresh: tokens, user and entitlements on success, or only an error
 * message on failure, built through the two factory methods.
 */
namespace SoundBoard.Auth;

public class AuthResult
{
    public bool IsSuccess { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public AuthUser? User { get; init; }
    public IReadOnlyList<string> Entitlements { get; init; } = Array.Empty<string>();
    public SignedEntitlements? SignedEntitlements { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Null entitlements become an empty array; refreshToken, user and signedEntitlements may stay
    /// null.
    /// </summary>
    public static AuthResult Success(
        string accessToken,
        string? refreshToken,
        AuthUser? user,
        IReadOnlyList<string>? entitlements,
        SignedEntitlements? signedEntitlements)
        => new()
        {
            IsSuccess = true,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            User = user,
            Entitlements = entitlements ?? Array.Empty<string>(),
            SignedEntitlements = signedEntitlements
        };

    public static AuthResult Failure(string message)
        => new()
        {
            IsSuccess = false,
            ErrorMessage = message
        };
}
