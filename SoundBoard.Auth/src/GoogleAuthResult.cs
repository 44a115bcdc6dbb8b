/*
 * Google sign-in status, plus email, session or error depending on it.
 */
namespace SoundBoard.Auth;

public sealed record GoogleAuthResult(
    string Status,
    string? Email = null,
    AuthResult? Session = null,
    string? Error = null);
