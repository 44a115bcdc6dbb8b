/*
 * Tests AuthApiClient through a recording HttpMessageHandler, so no network is used. Each test
 * chooses the reply, then checks the URL, headers and JSON body the client built and how it turned
 * the reply into a result. Shared theories run login, refresh and profile through server messages,
 * bare status codes, network failures and blank input, with Call picking the method by name. A
 * second class checks that EntitlementGrantVerifier refuses grants that are unsigned, malformed or
 * blank, and leaves the document null every time.
 */
using System.Net;
using System.Text;
using SoundBoard.Auth;

namespace SoundBoard.Tests;

public class AuthApiClientTests
{
    /// <summary>
    /// A full successful session reply in camel case, reused wherever a test only needs a success.
    /// </summary>
    private const string SessionJson = """{"accessToken":"access-2","refreshToken":"refresh-2","user":{"id":"u1","email":"ann@example.com"},"entitlements":["dmx"]}""";

    [Fact]
    public async Task SignInPostsTheCredentialsAndReturnsTheSession()
    {
        // The handler records the request and answers with the given function, and Client wires it
        // under a fixed test base URL.
        var server = new FakeServer(_ => Reply(HttpStatusCode.OK, SessionJson));
        using var client = server.Client();

        var result = await client.LoginAsync("ann@example.com", "secret", "machine-1");

        Assert.True(result.IsSuccess);
        Assert.Equal(("access-2", "refresh-2", "ann@example.com"), (result.AccessToken, result.RefreshToken, result.User?.Email));
        Assert.Equal(["dmx"], result.Entitlements);
        // The login path goes after the base URL's api segment, not after the host root.
        Assert.Equal("https://auth.test/api/auth/login", server.Request?.RequestUri?.ToString());
        // The body's property names and their order are checked exactly: email, password,
        // machineId.
        Assert.Equal("""{"email":"ann@example.com","password":"secret","machineId":"machine-1"}""", server.Body);
    }

    [Fact]
    public async Task RefreshPostsTheUsageAndReturnsTheNewSession()
    {
        var server = new FakeServer(_ => Reply(HttpStatusCode.OK, SessionJson));
        using var client = server.Client();

        // The usage snapshot is flattened into the refresh body next to the token and machine id.
        var result = await client.RefreshAsync("refresh-1", "machine-1", new AuthUsageSnapshot { MediaButtons = 4, Playlists = 2, DmxButtons = 1 });

        Assert.Equal((true, "access-2", "refresh-2"), (result.IsSuccess, result.AccessToken, result.RefreshToken));
        Assert.Equal("https://auth.test/api/auth/refresh", server.Request?.RequestUri?.ToString());
        Assert.Equal("""{"refreshToken":"refresh-1","machineId":"machine-1","mediaButtons":4,"playlists":2,"dmxButtons":1}""", server.Body);
    }

    [Fact]
    public async Task ProfileSendsTheTokenAndUsageAndReturnsTheUser()
    {
        var server = new FakeServer(_ => Reply(HttpStatusCode.OK, """{"user":{"id":"u1","plan":"pro"},"entitlements":["dmx"]}"""));
        using var client = server.Client();

        // A negative button count and a machine id containing a space show how usage goes into the
        // query string.
        var result = await client.GetProfileAsync("access-1", "pc 1", new AuthUsageSnapshot { MediaButtons = -3, Playlists = 2 });

        Assert.Equal((true, "u1", "pro"), (result.IsSuccess, result.User?.Id, result.User?.Plan));
        // The access token goes in a Bearer header, not in the query.
        Assert.Equal("Bearer access-1", server.Request?.Headers.Authorization?.ToString());
        // Traced: the space in pc 1 becomes %20, MediaButtons -3 is sent as 0, and DmxButtons,
        // left unset, does not appear in the query.
        Assert.Equal("https://auth.test/api/auth/me?machineId=pc%201&mediaButtons=0&playlists=2", server.Request?.RequestUri?.AbsoluteUri);
    }

    [Theory]
    [InlineData("login")]
    [InlineData("refresh")]
    [InlineData("profile")]
    public async Task TheServerMessageIsReported(string call)
    {
        // A message field in a JSON error reply becomes the error text for all three calls.
        var server = new FakeServer(_ => Reply(HttpStatusCode.BadRequest, """{"message":"Account locked."}"""));
        using var client = server.Client();

        Assert.Equal("Account locked.", await Call(client, call));
    }

    [Theory]
    [InlineData("login", "Login failed (502).")]
    [InlineData("refresh", "Session refresh failed (502).")]
    [InlineData("profile", "Profile request failed (502).")]
    public async Task WithoutAMessageTheStatusCodeIsReported(string call, string expected)
    {
        // An HTML body gives no message, so each call falls back to its own wording with the
        // numeric status, 502 here.
        var server = new FakeServer(_ => Reply(HttpStatusCode.BadGateway, "<html>Bad gateway</html>"));
        using var client = server.Client();

        Assert.Equal(expected, await Call(client, call));
    }

    [Theory]
    [InlineData("login", "Login request failed: No route to host")]
    [InlineData("refresh", "Session refresh failed: No route to host")]
    [InlineData("profile", "Profile request failed: No route to host")]
    public async Task ANetworkFailureIsReported(string call, string expected)
    {
        // The handler throws the way a failed connection would, and the client reports the
        // exception text after the call's own prefix.
        var server = new FakeServer(_ => throw new HttpRequestException("No route to host"));
        using var client = server.Client();

        Assert.Equal(expected, await Call(client, call));
    }

    /// <summary>
    /// 401 and 403 mark the session as rejected, a 500 is a plain failure, and a thrown
    /// HttpRequestException marks a connection failure.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, true, false)]
    [InlineData(HttpStatusCode.Forbidden, true, false)]
    [InlineData(HttpStatusCode.InternalServerError, false, false)]
    [InlineData(null, false, true)]
    public async Task ProfileFailureTellsARejectedSessionFromAnUnreachableServer(HttpStatusCode? status, bool unauthorized, bool connectionFailure)
    {
        // A null status makes the handler throw instead of replying.
        var server = new FakeServer(_ => status is { } code ? Reply(code, "") : throw new HttpRequestException("Connection refused"));
        using var client = server.Client();

        var result = await client.GetProfileAsync("access-1", "machine-1");

        Assert.Equal((false, unauthorized, connectionFailure), (result.IsSuccess, result.IsUnauthorized, result.IsConnectionFailure));
    }

    /// <summary>
    /// Whitespace and empty strings both count as blank, and Call fills a null with a valid value,
    /// so each row blanks exactly one field.
    /// </summary>
    [Theory]
    [InlineData("login", " ", null, "Email is required.")]
    [InlineData("login", null, "", "Password is required.")]
    [InlineData("refresh", "", null, "Refresh token is required.")]
    [InlineData("refresh", null, " ", "Machine ID is required.")]
    [InlineData("profile", "", null, "Access token is required.")]
    public async Task BlankFieldsAreRefusedBeforeAnyCall(string call, string? first, string? second, string expected)
    {
        var server = new FakeServer(_ => Reply(HttpStatusCode.OK, SessionJson));
        using var client = server.Client();

        Assert.Equal(expected, await Call(client, call, first, second));
        // Validation happens before sending, so the handler never received a request.
        Assert.Null(server.Request);
    }

    /// <summary>
    /// Runs the named call and returns only its error message; a null first or second argument
    /// means the valid default for that parameter.
    /// </summary>
    private static async Task<string?> Call(AuthApiClient client, string call, string? first = null, string? second = null) => call switch
    {
        "login" => (await client.LoginAsync(first ?? "ann@example.com", second ?? "secret", "machine-1")).ErrorMessage,
        "refresh" => (await client.RefreshAsync(first ?? "refresh-1", second ?? "machine-1")).ErrorMessage,
        _ => (await client.GetProfileAsync(first ?? "access-1", second ?? "machine-1")).ErrorMessage
    };

    /// <summary>
    /// Every reply is labelled UTF-8 application/json, even the HTML and empty bodies, so any parse
    /// failure comes from the body itself.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Serves as the handler passed to the client and keeps only the last request and its body.
    /// </summary>
    private sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public string? Body { get; private set; }

        public AuthApiClient Client() => new(new AuthClientOptions { ApiBaseUrl = "https://auth.test/api" }, this);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // Body stays null for a request that has no content.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return reply(request);
        }
    }
}

/// <summary>
/// Only a grant signed with the verifier's built-in key and naming the right machine may pass, so
/// every case here must be refused without a document.
/// </summary>
public class EntitlementGrantVerifierTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AGrantNotSignedByTheBuiltInKeyIsRefused(bool wellFormedSignature)
    {
        // The payload itself is valid, with the right machine and thirty days left, so only the
        // signature can cause the refusal.
        var payload = EntitlementGrantVerifier.SerializePayload(new EntitlementDocument { MachineId = "machine-1", ExpiresAtUtc = DateTime.UtcNow.AddDays(30) });
        // One case has a 256-byte signature that no signing produced; the other is not base64url
        // at all.
        var grant = new SignedEntitlements
        {
            Payload = EntitlementGrantVerifier.Base64UrlEncode(payload),
            Signature = wellFormedSignature ? EntitlementGrantVerifier.Base64UrlEncode(new byte[256]) : "not base64 !"
        };

        Assert.False(EntitlementGrantVerifier.TryVerify(grant, "machine-1", out var document));
        Assert.Null(document);
    }

    /// <summary>
    /// Each row blanks one input: no grant, an empty payload, a whitespace signature or an empty
    /// machine id.
    /// </summary>
    [Theory]
    [InlineData(null, "c2ln", "machine-1")]
    [InlineData("", "c2ln", "machine-1")]
    [InlineData("cGF5bG9hZA", " ", "machine-1")]
    [InlineData("cGF5bG9hZA", "c2ln", "")]
    public void BlankInputIsRefused(string? payload, string signature, string machineId)
    {
        var grant = payload is null ? null : new SignedEntitlements { Payload = payload, Signature = signature };

        Assert.False(EntitlementGrantVerifier.TryVerify(grant, machineId, out var document));
        Assert.Null(document);
    }
}
