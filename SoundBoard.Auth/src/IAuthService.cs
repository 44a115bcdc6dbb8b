/*
 * Declares asynchronous login, token refresh and profile lookup, each tied to a machine id;
 * refresh and profile lookup can also take an optional usage snapshot.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundBoard.Auth;

public interface IAuthService
{
    Task<AuthResult> LoginAsync(string email, string password, string machineId, CancellationToken cancellationToken = default);
    Task<AuthResult> RefreshAsync(string refreshToken, string machineId, AuthUsageSnapshot? usage = null, CancellationToken cancellationToken = default);
    Task<AuthProfileResult> GetProfileAsync(string accessToken, string machineId, AuthUsageSnapshot? usage = null, CancellationToken cancellationToken = default);
}
