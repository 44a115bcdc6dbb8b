/*
 * Declares an asynchronous sign-in contract that takes a Google ID token and yields a
 * GoogleAuthResult.
 */
using SoundBoard.Auth;
using System.Threading;
using System.Threading.Tasks;

namespace SoundBoard.Auth;

public interface IGoogleAuthService
{
    /// <summary>
    /// The password may be null, and callers may omit the cancellation token.
    /// </summary>
    Task<GoogleAuthResult> GoogleLoginAsync(
        string idToken,
        string machineId,
        bool acceptTerms,
        string? password,
        CancellationToken cancellationToken = default);
}
