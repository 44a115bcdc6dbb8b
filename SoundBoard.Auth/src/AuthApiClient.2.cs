/*
 * Sends login, session refresh and profile requests to the auth API over one HttpClient built from
 * AuthClientOptions, and turns every reply into an AuthResult or AuthProfileResult instead of
 * throwing. Each public method first checks its required arguments, then sends JSON or a query
 * string to a relative path under the base address. On a non-success status it tries to read a
 * JSON error message; on success it maps the body's user, entitlement list and signed grant into
 * the result. Exceptions, including cancellation, are caught and become failure results. The
 * client owns the HttpClient and releases it in Dispose.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SoundBoard.Auth;

public class AuthApiClient : IAuthService, IDisposable
{
    /// <summary>
    /// Shared by every request and given only a BaseAddress, so the bearer token is set on each
    /// request message rather than on the client's default headers.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AuthApiClient(AuthClientOptions options)
    {
        // A blank URL is rejected here because new Uri would otherwise fail later with a less
        // direct error.
        if (string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new ArgumentException("API base URL is required.", nameof(options));
        }

        // Trimming and re-adding the slash leaves exactly one trailing slash, so relative paths
        // such as "auth/login" are appended to the base path. Without it, a base ending in a
        // segment like "v1" would have that segment replaced.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(options.ApiBaseUrl.TrimEnd('/') + "/")
        };
    }

    public async Task<AuthResult> LoginAsync(string email, string password, string machineId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return AuthResult.Failure("Email is required.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return AuthResult.Failure("Password is required.");
        }

        try
        {
            // The record's JsonPropertyName attributes fix the camelCase wire names, and the using
            // releases the response once it has been read.
            using var response = await _httpClient.PostAsJsonAsync("auth/login", new LoginRequest(
                email,
                password,
                machineId),
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // If the body has no readable "message", the status code is used instead, e.g. a
                // 500 with an HTML body gives "Login failed (500).".
                var message = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                return AuthResult.Failure(message ?? $"Login failed ({(int)response.StatusCode}).");
            }

            var payload = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken: cancellationToken).ConfigureAwait(false);
            // Only the access token is required; the refresh token and user may still be null in a
            // success result.
            if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
            {
                return AuthResult.Failure("Login response did not contain an access token.");
            }

            // The null-conditional copies mean a missing "user" object yields an AuthUser whose
            // properties are all null, not a null User.
            return AuthResult.Success(
                payload.AccessToken,
                payload.RefreshToken,
                new AuthUser
                {
                    Id = payload.User?.Id,
                    DisplayName = payload.User?.DisplayName,
                    AvatarUrl = payload.User?.AvatarUrl,
                    Email = payload.User?.Email,
                    Role = payload.User?.Role,
                    Plan = payload.User?.Plan,
                    PlanExpiresAtUtc = payload.User?.PlanExpiresAtUtc
                },
                payload.Entitlements,
                payload.SignedEntitlements);
        }
        catch (OperationCanceledException)
        {
            // An HttpClient timeout also surfaces as OperationCanceledException, so it is reported
            // here as cancelled too.
            return AuthResult.Failure("Login cancelled.");
        }
        catch (Exception ex)
        {
            // Network, DNS and JSON parse errors all end here, with the exception text in the
            // message.
            return AuthResult.Failure($"Login request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Refresh needs a machine ID, unlike login. The optional usage counts are sent in the JSON
    /// body; with no usage, both counts are serialized as null.
    /// </summary>
    public async Task<AuthResult> RefreshAsync(string refreshToken, string machineId, AuthUsageSnapshot? usage = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return AuthResult.Failure("Refresh token is required.");
        }

        if (string.IsNullOrWhiteSpace(machineId))
        {
            return AuthResult.Failure("Machine ID is required.");
        }

        try
        {
            using var response = await _httpClient.PostAsJsonAsync("auth/refresh", new RefreshTokenRequest(refreshToken, machineId, usage?.MediaButtons, usage?.Playlists), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                return AuthResult.Failure(message ?? $"Session refresh failed ({(int)response.StatusCode}).");
            }

            // Refresh replies use the same shape as login, so LoginResponse is reused and the
            // result is built the same way.
            var payload = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken: cancellationToken).ConfigureAwait(false);
            if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
            {
                return AuthResult.Failure("Refresh response did not contain an access token.");
            }

            return AuthResult.Success(
                payload.AccessToken,
                payload.RefreshToken,
                new AuthUser
                {
                    Id = payload.User?.Id,
                    DisplayName = payload.User?.DisplayName,
                    AvatarUrl = payload.User?.AvatarUrl,
                    Email = payload.User?.Email,
                    Role = payload.User?.Role,
                    Plan = payload.User?.Plan,
                    PlanExpiresAtUtc = payload.User?.PlanExpiresAtUtc
                },
                payload.Entitlements,
                payload.SignedEntitlements);
        }
        catch (OperationCanceledException)
        {
            return AuthResult.Failure("Session refresh cancelled.");
        }
        catch (Exception ex)
        {
            return AuthResult.Failure($"Session refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other two calls, this reports why it failed: IsUnauthorized for a rejected token,
    /// and IsConnectionFailure when no HTTP answer was obtained.
    /// </summary>
    public async Task<AuthProfileResult> GetProfileAsync(string accessToken, string machineId, AuthUsageSnapshot? usage = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return AuthProfileResult.Failure("Access token is required.");
        }

        try
        {
            // Built inside the try, so any exception while building the path becomes a connection
            // failure result instead of escaping.
            var path = BuildProfilePath(machineId, usage);

            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            // The token is attached to this request only and goes out as "Authorization: Bearer
            // <token>".
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                // Only 401 and 403 set isUnauthorized. Any other status, e.g. 404 or 500, leaves
                // both flags false.
                return AuthProfileResult.Failure(
                    message ?? $"Profile request failed ({(int)response.StatusCode}).",
                    isUnauthorized: response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden);
            }

            var payload = await response.Content.ReadFromJsonAsync<ProfileResponse>(cancellationToken: cancellationToken).ConfigureAwait(false);
            // A body that is null or lacks "user" is treated as a failure even though the status
            // was successful.
            if (payload?.User is null)
            {
                return AuthProfileResult.Failure("Profile response did not contain a user.");
            }

            return AuthProfileResult.Success(
                new AuthUser
                {
                    Id = payload.User.Id,
                    DisplayName = payload.User.DisplayName,
                    AvatarUrl = payload.User.AvatarUrl,
                    Email = payload.User.Email,
                    Role = payload.User.Role,
                    Plan = payload.User.Plan,
                    PlanExpiresAtUtc = payload.User.PlanExpiresAtUtc
                },
                payload.Entitlements,
                payload.SignedEntitlements);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and every exception set isConnectionFailure, which keeps them apart
            // from HTTP error replies.
            return AuthProfileResult.Failure("Profile request cancelled.", isConnectionFailure: true);
        }
        catch (Exception ex)
        {
            return AuthProfileResult.Failure($"Profile request failed: {ex.Message}", isConnectionFailure: true);
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Returns the "message" field of a JSON error body. It returns null when the body is empty,
    /// not JSON, or reading fails, so callers always have a status-code fallback.
    /// </summary>
    private static async Task<string?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var payload = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken: cancellationToken).ConfigureAwait(false);
            return payload?.Message;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Wire shapes for requests and responses. The attributes pin the JSON names independently of
    /// serializer defaults.
    /// </summary>
    private sealed record LoginRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("machineId")] string MachineId);

    private sealed record RefreshTokenRequest(
        [property: JsonPropertyName("refreshToken")] string RefreshToken,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("mediaButtons")] int? MediaButtons,
        [property: JsonPropertyName("playlists")] int? Playlists);

    /// <summary>
    /// Body returned by both auth/login and auth/refresh.
    /// </summary>
    private sealed class LoginResponse
    {
        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("user")]
        public LoginUserResponse? User { get; set; }

        [JsonPropertyName("signedEntitlements")]
        public SignedEntitlements? SignedEntitlements { get; set; }

        /// <summary>
        /// Initialized so a reply without "entitlements" gives an empty list. An explicit null is
        /// later turned into an empty array by the result factories.
        /// </summary>
        [JsonPropertyName("entitlements")]
        public System.Collections.Generic.List<string> Entitlements { get; set; } = new();
    }

    private sealed class LoginUserResponse
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("avatarUrl")]
        public string? AvatarUrl { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("role")]
        public string? Role { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("planExpiresAtUtc")]
        public DateTime? PlanExpiresAtUtc { get; set; }
    }

    private sealed class ErrorResponse
    {
        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Body of auth/me. It carries the user and entitlements but no tokens.
    /// </summary>
    private sealed class ProfileResponse
    {
        [JsonPropertyName("user")]
        public LoginUserResponse? User { get; set; }

        [JsonPropertyName("signedEntitlements")]
        public SignedEntitlements? SignedEntitlements { get; set; }

        [JsonPropertyName("entitlements")]
        public System.Collections.Generic.List<string> Entitlements { get; set; } = new();
    }

    /// <summary>
    /// Builds "auth/me" with the escaped machine ID and, when usage is given, both counts, e.g.
    /// "auth/me?machineId=a%20b&amp;mediaButtons=0&amp;playlists=4" for machine "a b" with counts
    /// -3 and 4.
    /// </summary>
    private static string BuildProfilePath(string machineId, AuthUsageSnapshot? usage)
    {
        var path = $"auth/me?machineId={Uri.EscapeDataString(machineId)}";
        if (usage is not null)
        {
            // Negative counts are clamped to 0, and the invariant culture keeps the digits plain
            // ASCII whatever the current culture is.
            path += $"&mediaButtons={Math.Max(0, usage.MediaButtons).ToString(CultureInfo.InvariantCulture)}";
            path += $"&playlists={Math.Max(0, usage.Playlists).ToString(CultureInfo.InvariantCulture)}";
        }

        return path;
    }
}
