using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

public class LocalApiTests : IAsyncLifetime
{
    private const string Button = "6f1c2a4e-8f7b-4a53-9d0e-2b1a3c4d5e6f";
    private const string Run = "0a9b8c7d-6e5f-4a3b-8c2d-1e0f9a8b7c6d";
    private readonly LocalApiSettingsViewModel _api = new() { Enabled = true, Port = FreePort().ToString() };
    private readonly List<(string Action, Guid? Id, PlaybackRequest? Request)> _calls = [];
    private (Guid Button, DmxSyncRequest Request)? _sync;
    private TaskCompletionSource? _hold;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        Assert.True(await _api.ApplyAsync((action, id, token) => Playback(action, id, null, token), Sync, Playback));
        Assert.Equal("UI_Running_local_only_no_authentication_8e52ec90", _api.Status);
        _http = new HttpClient { BaseAddress = new Uri(_api.Address + "/") };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _api.StopAsync();
    }

    private async Task<LocalApiReply> Playback(string action, Guid? id, PlaybackRequest? request, CancellationToken token)
    {
        _calls.Add((action, id, request));
        if (_hold != null) await _hold.Task;
        return new LocalApiReply(action == "play" ? 202 : 200, new { action });
    }

    private Task<LocalApiReply> Sync(Guid button, DmxSyncRequest request, CancellationToken token)
    {
        _sync = (button, request);
        return Task.FromResult(new LocalApiReply(200, new { accepted = true }));
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private Task<HttpResponseMessage> Send(string method, string path, string? json = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return _http.SendAsync(request);
    }

    [Theory]
    [InlineData("GET", "status", null, "status", null, 200)]
    [InlineData("GET", "buttons", null, "buttons", null, 200)]
    [InlineData("GET", "executions/" + Run, null, "execution", Run, 200)]
    [InlineData("POST", "buttons/" + Button + "/play", """{"fadeInMs":500}""", "play", Button, 202)]
    [InlineData("POST", "buttons/" + Button + "/stop", """{"fadeOutMs":1500}""", "stop", Button, 200)]
    [InlineData("POST", "buttons/" + Button + "/restart", null, "restart", Button, 200)]
    [InlineData("POST", "buttons/" + Button + "/pause", "{\"executionId\":\"" + Run + "\"}", "pause", Button, 200)]
    [InlineData("POST", "buttons/" + Button + "/resume", "{\"executionId\":\"" + Run + "\"}", "resume", Button, 200)]
    public async Task EachRouteHandsItsActionIdAndBodyToTheGateway(string method, string path, string? body, string action, string? id, int status)
    {
        var response = await Send(method, path, body);

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(action, (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["action"]);
        Assert.Equal("no-store", response.Headers.CacheControl?.ToString());
        var call = Assert.Single(_calls);
        Assert.Equal((action, id is null ? null : Guid.Parse(id)), (call.Action, call.Id));
        Assert.Equal(Fields(body is null ? null : JsonSerializer.Deserialize<PlaybackRequest>(body, JsonSerializerOptions.Web)), Fields(call.Request));
    }

    private static object? Fields(PlaybackRequest? request) => request is null ? null : (request.ExecutionId, request.FadeInMs, request.FadeOutMs);

    [Fact]
    public async Task DmxSyncGoesToTheSyncGateway()
    {
        var response = await Send("POST", $"buttons/{Button}/dmx/sync", $$"""{"executionId":"{{Run}}","sequence":3,"positionMs":1250.5,"isPlaying":true}""");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal((Guid.Parse(Button), new DmxSyncRequest(Guid.Parse(Run), 3, 1250.5, true)), _sync);
        Assert.Empty(_calls);
    }

    [Theory]
    [InlineData("GET", "status", null, "Host", "localhost", 403, "local_clients_only")]
    [InlineData("POST", "buttons/" + Button + "/play", null, "Origin", "http://example.com", 403, "local_clients_only")]
    [InlineData("POST", "buttons/not-a-guid/play", null, null, null, 400, "invalid_button_id")]
    [InlineData("GET", "executions/xyz", null, null, null, 400, "invalid_execution_id")]
    [InlineData("POST", "buttons/" + Button + "/pause", """{"fadeOutMs":-1}""", null, null, 400, "invalid_playback_request")]
    [InlineData("POST", "buttons/" + Button + "/dmx/sync", "{\"executionId\":\"" + Run + "\"}", null, null, 400, "invalid_dmx_sync")]
    [InlineData("POST", "buttons", null, null, null, 405, "method_not_allowed")]
    public async Task RefusedRequestsGetTheirErrorAndNeverReachTheGateway(string method, string path, string? body, string? header, string? value, int status, string error)
    {
        var response = await Send(method, path, body, header is null ? [] : [(header, header == "Host" ? $"{value}:{_api.Port}" : value!)]);

        Assert.Equal((status, $$"""{"error":"{{error}}"}"""), ((int)response.StatusCode, await response.Content.ReadAsStringAsync()));
        Assert.Empty(_calls);
        Assert.Null(_sync);
    }

    [Fact]
    public async Task LoopbackOriginIsServed()
    {
        Assert.Equal(HttpStatusCode.OK, (await Send("GET", "buttons", null, ("Origin", "http://localhost:5173"))).StatusCode);
    }

    [Fact]
    public async Task ASecondCommandWhileOneRunsIsRefused()
    {
        _hold = new TaskCompletionSource();
        var first = Send("POST", $"buttons/{Button}/play");
        while (_calls.Count == 0) await Task.Delay(10);

        var second = await Send("POST", $"buttons/{Button}/stop");
        _hold.SetResult();

        Assert.Equal(((HttpStatusCode)409, """{"error":"command_in_progress"}"""), (second.StatusCode, await second.Content.ReadAsStringAsync()));
        Assert.Equal((HttpStatusCode)202, (await first).StatusCode);
        Assert.Single(_calls);
    }

    [Theory]
    [InlineData("192.168.1.20", "47831", true, "UI_Disabled_75081b59")]
    [InlineData("010.1.1.1", "47831", false, "UI_Enter_a_specific_IPv4_address_c695a599")]
    [InlineData("127.0.0", "47831", false, "UI_Enter_a_specific_IPv4_address_c695a599")]
    [InlineData("0.1.2.3", "47831", false, "UI_Enter_a_specific_IPv4_address_c695a599")]
    [InlineData("224.0.0.1", "47831", false, "UI_Enter_a_specific_IPv4_address_c695a599")]
    [InlineData("127.0.0.1", "1023", false, "UI_Enter_a_port_between_1024_3c095c13")]
    [InlineData("127.0.0.1", "65536", false, "UI_Enter_a_port_between_1024_3c095c13")]
    [InlineData("127.0.0.1", "port", false, "UI_Enter_a_port_between_1024_3c095c13")]
    public async Task SettingsCheckTheAddressAndPortBeforeApplying(string ip, string port, bool applied, string status)
    {
        var settings = new LocalApiSettingsViewModel { IpAddress = ip, Port = port };

        Assert.Equal(applied, await settings.ApplyAsync((action, id, token) => Playback(action, id, null, token)));
        Assert.Equal(status, settings.Status);
    }
}
