/*
 * Contract for the three auth calls AuthApiClient implements. Each call reports failure through
 * its result object rather than by throwing.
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
