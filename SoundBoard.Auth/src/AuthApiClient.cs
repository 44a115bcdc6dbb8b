/*
 * Talks to a remote authentication API over JSON HTTP for password login, Google desktop sign-in,
 * token refresh and profile lookup, turning each reply into AuthResult, GoogleAuthResult or
 * AuthProfileResult. Every call shares one HttpClient that the constructor builds against a
 * normalised base address and that Dispose releases. Login, refresh and profile turn HTTP errors,
 * cancellation and exceptions into failure results, preferring the server's JSON message from
 * TryReadErrorAsync. Google sign-in turns HTTP errors into results but lets exceptions reach the
 * caller. Private records and classes fix the JSON field names used on the wire.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoundBoard.Auth;

public class AuthApiClient : IAuthService, IGoogleAuthService, IDisposable
{
    /// <summary>
    /// Shared by every request; authorization goes on each request message, never on this client's
    /// default headers.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The HttpClient created below owns this handler and disposes it along with itself.
    /// </summary>
    public AuthApiClient(AuthClientOptions options) : this(options, new HttpClientHandler())
    {
    }

    /// <summary>
    /// The HttpClient disposes the supplied handler when this client is disposed, so the caller
    /// must not reuse it elsewhere.
    /// </summary>
    public AuthApiClient(AuthClientOptions options, HttpMessageHandler handler)
    {
        if (string.IsNullOrWhiteSpace(options.ApiBaseUrl))
            throw new ArgumentException("API base URL is required.", nameof(options));

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(options.ApiBaseUrl.TrimEnd('/') + "/")
        };
    }

    public async Task<AuthResult> LoginAsync(string email, string password, string machineId, CancellationToken cancellationToken = default)
    {
        // These checks fail fast without sending a request; machineId is not checked here, unlike
        // in RefreshAsync.
        if (string.IsNullOrWhiteSpace(email))
            return AuthResult.Failure("Email is required.");
        if (string.IsNullOrWhiteSpace(password))
            return AuthResult.Failure("Password is required.");

        try
        {
            var response = await _httpClient.PostAsJsonAsync("auth/login", new LoginRequest(email, password, machineId), cancellationToken)
                .ConfigureAwait(false);

            // The server's JSON message wins; with an unreadable body, a 401 yields "Login failed
            // (401).".
            if (!response.IsSuccessStatusCode)
                return AuthResult.Failure(await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false)
                    ?? $"Login failed ({(int)response.StatusCode}).");

            var payload = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken).ConfigureAwait(false);
            // A 2xx reply with an empty body or without a token still fails.
            if (payload == null || string.IsNullOrWhiteSpace(payload.AccessToken))
                return AuthResult.Failure("Login response did not contain an access token.");

            // The ?. operators mean a reply without "user" still gives a non-null AuthUser whose
            // fields are all null.
            return AuthResult.Success(payload.AccessToken, payload.RefreshToken, new AuthUser
            {
                Id = payload.User?.Id,
                DisplayName = payload.User?.DisplayName,
                AvatarUrl = payload.User?.AvatarUrl,
                Email = payload.User?.Email,
                Role = payload.User?.Role,
                Plan = payload.User?.Plan,
                PlanExpiresAtUtc = payload.User?.PlanExpiresAtUtc
            }, payload.Entitlements, payload.SignedEntitlements);
        }
        catch (OperationCanceledException)
        {
            // This handler precedes the general one, so cancellation and HttpClient timeouts
            // (TaskCanceledException) get their own message.
            return AuthResult.Failure("Login cancelled.");
        }
        catch (Exception ex)
        {
            // Connection errors and malformed JSON in a 2xx body both end up here as a failure
            // result.
            return AuthResult.Failure($"Login request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other calls, this one has no try/catch, so network errors, JSON errors and
    /// cancellation propagate as exceptions.
    /// </summary>
    public async Task<GoogleAuthResult> GoogleLoginAsync(
        string idToken,
        string machineId,
        bool acceptTerms,
        string? password,
        CancellationToken cancellationToken = default)
    {
        // The anonymous object's JSON keys come from the parameter names; password may be null.
        using var response = await _httpClient.PostAsJsonAsync(
            "auth/google/desktop",
            new { idToken, machineId, acceptTerms, password },
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // A 401 gets a fixed message and its body is not read.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new GoogleAuthResult("error", Error: "Google sign-in expired or is not enabled. Please sign in again.");
            return new GoogleAuthResult("error", Error:
                await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false) ?? "Google sign-in failed. Please retry.");
        }

        var payload = await response.Content.ReadFromJsonAsync<GoogleLoginResponse>(cancellationToken).ConfigureAwait(false);
        if (payload is null)
            return new GoogleAuthResult("error", Error: "Invalid sign-in response.");
        // Any status other than "authenticated" passes through unchanged with the email and no
        // session; a missing status becomes "error".
        if (payload.Status != "authenticated")
            return new GoogleAuthResult(payload.Status ?? "error", payload.Email);
        // This is stricter than password login, because signed entitlements must also be present.
        if (string.IsNullOrWhiteSpace(payload.AccessToken) || payload.SignedEntitlements is null)
            return new GoogleAuthResult("error", Error: "The API did not return a complete Media Board license.");

        return new GoogleAuthResult("authenticated", Session: AuthResult.Success(
            payload.AccessToken,
            payload.RefreshToken,
            new AuthUser
            {
                Id = payload.User?.Id,
                Email = payload.User?.Email,
                DisplayName = payload.User?.DisplayName,
                AvatarUrl = payload.User?.AvatarUrl,
                Role = payload.User?.Role,
                Plan = payload.User?.Plan,
                PlanExpiresAtUtc = payload.User?.PlanExpiresAtUtc
            },
            payload.Entitlements,
            payload.SignedEntitlements));
    }

    /// <summary>
    /// The refresh reply has the same shape as a login reply, so it is read as LoginResponse.
    /// </summary>
    public async Task<AuthResult> RefreshAsync(
        string refreshToken,
        string machineId,
        AuthUsageSnapshot? usage = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            return AuthResult.Failure("Refresh token is required.");
        if (string.IsNullOrWhiteSpace(machineId))
            return AuthResult.Failure("Machine ID is required.");

        try
        {
            // Usage counts are sent unclamped, and all of them are null when no snapshot is given.
            var response = await _httpClient.PostAsJsonAsync(
                    "auth/refresh",
                    new RefreshTokenRequest(
                        refreshToken,
                        machineId,
                        usage?.MediaButtons,
                        usage?.Playlists,
                        usage?.DmxButtons),
                    cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return AuthResult.Failure(await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false)
                    ?? $"Session refresh failed ({(int)response.StatusCode}).");

            var payload = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken).ConfigureAwait(false);
            if (payload == null || string.IsNullOrWhiteSpace(payload.AccessToken))
                return AuthResult.Failure("Refresh response did not contain an access token.");

            // RefreshToken here is whatever the reply holds, and it is null if the reply omits it.
            return AuthResult.Success(payload.AccessToken, payload.RefreshToken, new AuthUser
            {
                Id = payload.User?.Id,
                DisplayName = payload.User?.DisplayName,
                AvatarUrl = payload.User?.AvatarUrl,
                Email = payload.User?.Email,
                Role = payload.User?.Role,
                Plan = payload.User?.Plan,
                PlanExpiresAtUtc = payload.User?.PlanExpiresAtUtc
            }, payload.Entitlements, payload.SignedEntitlements);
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
    /// Failures carry flags so that callers can tell a rejected token (IsUnauthorized) from a
    /// network or parsing problem (IsConnectionFailure).
    /// </summary>
    public async Task<AuthProfileResult> GetProfileAsync(
        string accessToken,
        string machineId,
        AuthUsageSnapshot? usage = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            return AuthProfileResult.Failure("Access token is required.", isUnauthorized: false);

        try
        {
            var path = BuildProfilePath(machineId, usage);
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            // Setting the token on this message keeps it off the shared client, so it cannot leak
            // into other calls.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false)
                    ?? $"Profile request failed ({(int)response.StatusCode}).";
                // Only 401 and 403 set IsUnauthorized; a 500, for example, sets neither flag.
                return AuthProfileResult.Failure(error, isUnauthorized: response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden);
            }

            var payload = await response.Content.ReadFromJsonAsync<ProfileResponse>(cancellationToken).ConfigureAwait(false);
            if (payload?.User == null)
                return AuthProfileResult.Failure("Profile response did not contain a user.", isUnauthorized: false);

            return AuthProfileResult.Success(new AuthUser
            {
                Id = payload.User.Id,
                DisplayName = payload.User.DisplayName,
                AvatarUrl = payload.User.AvatarUrl,
                Email = payload.User.Email,
                Role = payload.User.Role,
                Plan = payload.User.Plan,
                PlanExpiresAtUtc = payload.User.PlanExpiresAtUtc
            }, payload.Entitlements, payload.SignedEntitlements);
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as a connection failure, not as a rejected token.
            return AuthProfileResult.Failure("Profile request cancelled.", isUnauthorized: false, isConnectionFailure: true);
        }
        catch (Exception ex)
        {
            // This also catches JSON parse errors on a 2xx reply, which are then flagged as
            // connection failures too.
            return AuthProfileResult.Failure($"Profile request failed: {ex.Message}", isUnauthorized: false, isConnectionFailure: true);
        }
    }

    public void Dispose()
    {
        // Also disposes the handler, which the HttpClient owns.
        _httpClient.Dispose();
    }

    /// <summary>
    /// Returns null when the body is empty, is not JSON or has no "message", so callers fall back
    /// to their status-code text. The bare catch also swallows cancellation.
    /// </summary>
    private static async Task<string?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var err = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken).ConfigureAwait(false);
            return err?.Message;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// With machineId "a b" and usage MediaButtons -3, DmxButtons null and Playlists 7, the result
    /// is "auth/me?machineId=a%20b&amp;mediaButtons=0&amp;playlists=7". Negative counts clamp to 0,
    /// a null DMX count is omitted, and invariant culture keeps the digits free of culture
    /// formatting.
    /// </summary>
    private static string BuildProfilePath(string machineId, AuthUsageSnapshot? usage)
    {
        var path = $"auth/me?machineId={Uri.EscapeDataString(machineId)}";
        if (usage is not null)
        {
            path += $"&mediaButtons={Math.Max(0, usage.MediaButtons).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            if (usage.DmxButtons.HasValue)
                path += $"&dmxButtons={Math.Max(0, usage.DmxButtons.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            path += $"&playlists={Math.Max(0, usage.Playlists).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        return path;
    }

    /// <summary>
    /// Explicit property names pin the camelCase JSON keys the API expects.
    /// </summary>
    private sealed record LoginRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("machineId")] string MachineId);

    private sealed record RefreshTokenRequest(
        [property: JsonPropertyName("refreshToken")] string RefreshToken,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("mediaButtons")] int? MediaButtons,
        [property: JsonPropertyName("playlists")] int? Playlists,
        [property: JsonPropertyName("dmxButtons")] int? DmxButtons);

    /// <summary>
    /// Entitlements starts out empty, so a reply without that field yields an empty list.
    /// </summary>
    private class LoginResponse
    {
        [JsonPropertyName("accessToken")] public string? AccessToken { get; set; }
        [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
        [JsonPropertyName("user")] public LoginUserResponse? User { get; set; }
        [JsonPropertyName("signedEntitlements")]
        public SignedEntitlements? SignedEntitlements { get; set; }
        [JsonPropertyName("entitlements")]
        public List<string> Entitlements { get; set; } = [];
    }

    /// <summary>
    /// Status and Email have no JsonPropertyName; they bind because ReadFromJsonAsync's default web
    /// options match names case-insensitively.
    /// </summary>
    private sealed class GoogleLoginResponse : LoginResponse
    {
        public string? Status { get; set; }

        public string? Email { get; set; }
    }

    /// <summary>
    /// System.Text.Json parses planExpiresAtUtc from an ISO 8601 date string.
    /// </summary>
    private sealed class LoginUserResponse
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
        [JsonPropertyName("avatarUrl")] public string? AvatarUrl { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("role")] public string? Role { get; set; }
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("planExpiresAtUtc")] public DateTime? PlanExpiresAtUtc { get; set; }
    }

    private sealed class ErrorResponse
    {
        /// <summary>
        /// The only field TryReadErrorAsync reads from an error body.
        /// </summary>
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// Carries user data and entitlements but no tokens.
    /// </summary>
    private sealed class ProfileResponse
    {
        [JsonPropertyName("user")] public LoginUserResponse? User { get; set; }
        [JsonPropertyName("signedEntitlements")]
        public SignedEntitlements? SignedEntitlements { get; set; }
        [JsonPropertyName("entitlements")]
        public List<string> Entitlements { get; set; } = [];
    }
}
