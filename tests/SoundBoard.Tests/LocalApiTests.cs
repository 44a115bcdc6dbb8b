/*
 * Drives the local HTTP API end to end. The constructor builds a view model with one playlist
 * holding one song backed by a temp file, and settings that enable the API on a port that was free
 * a moment before. InitializeAsync starts the server and wires its command and DMX sync handlers
 * to the view model, then points a shared client at it. Each test sends real HTTP requests through
 * Send. DisposeAsync closes the client, stops the server and deletes the folder, so every test
 * instance gets its own server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

/// <summary>
/// The real server, started by the view model from its settings, answering through the program's
/// own handler; the players are the recording fakes of <see cref="CoreViewModelTests"/>.
/// </summary>
public sealed class LocalApiTests : IAsyncLifetime
{
    /// <summary>
    /// A well-formed DMX sync body; the rows that send it expect refusals for other reasons than
    /// the body's shape.
    /// </summary>
    private const string Sync = """{"executionId":"0a9b8c7d-6e5f-4a3b-8c2d-1e0f9a8b7c6d","sequence":1,"positionMs":0,"isPlaying":true}""";
    /// <summary>
    /// Holds the song file and is the root for the playlists and media library services;
    /// DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("soundboard-api-").FullName;
    /// <summary>
    /// Recording fake: Calls lists the arguments of each invocation, and Returns lets a test choose
    /// the task a method hands back.
    /// </summary>
    private readonly Fake<IMediaService> _media = Fake<IMediaService>.Create();
    private readonly MediaButton _song;
    private readonly MainWindowViewModel _vm;
    /// <summary>
    /// Assigned in InitializeAsync, once the server's address is known.
    /// </summary>
    private HttpClient _http = null!;

    public LocalApiTests()
    {
        _song = new MediaButton { Label = "Song", FilePath = Path.Combine(_folder, "song.mp3") };
        // Creates the file the button points at, left empty because playback goes to the fake
        // media service.
        File.WriteAllText(_song.FilePath, "");
        // The port is stored as text, as the settings hold it; the audio and toast fakes are never
        // inspected.
        _vm = new([new Playlist { Name = "Show", Buttons = [_song] }], new AppSettings { LocalApiEnabled = true, LocalApiPort = FreePort().ToString() },
            new PlaylistsService(_folder), _media.Service, Fake<IAudioService>.Create().Service, new MediaLibraryService(_folder),
            new KeyboardShortcutService(), Fake<IToastService>.Create().Service);
    }

    /// <summary>
    /// Starts as the program does, then hands requests to the handler directly: the program hands
    /// them to it through the WPF dispatcher, which cannot run here.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _vm.StartLocalApiAsync();
        Assert.Equal("UI_Running_local_only_no_authentication_8e52ec90", _vm.LocalApi.Status);
        // Three delegates go in: a command handler called without a request body, the synchronous
        // DMX sync wrapped in a completed task, and the full command handler; true means the
        // settings were applied.
        Assert.True(await _vm.LocalApi.ApplyAsync((action, id, token) => _vm.HandleLocalApiCommandAsync(action, id, null, token),
            (id, request, _) => Task.FromResult(_vm.SynchronizeDmx(id, request)), _vm.HandleLocalApiCommandAsync));
        // The trailing slash makes relative paths such as "buttons" resolve under the API address
        // instead of replacing its last segment.
        _http = new HttpClient { BaseAddress = new Uri(_vm.LocalApi.Address + "/") };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _vm.StopLocalApiAsync();
        Directory.Delete(_folder, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; disposing the listener on return releases
        // it for the server.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task<(int Status, JsonElement Body)> Send(string method, string path, string? json = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // TryAddWithoutValidation lets rows set Host and Origin values directly.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        var response = await _http.SendAsync(request);
        // Every reply, success or error, must carry no-store.
        Assert.Equal("no-store", response.Headers.CacheControl?.ToString());
        // The body is always parsed as JSON, so a reply without one fails the test.
        return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>
    /// Reads a property as text, so ids compare against the ToString of expected Guids.
    /// </summary>
    private static string Text(JsonElement body, string name) => body.GetProperty(name).ToString();

    [Fact]
    public async Task ButtonsArePlayedRestartedAndStoppedAndTheirRunsLookedUp()
    {
        var (status, body) = await Send("GET", "buttons");
        Assert.Equal((200, _song.Id.ToString(), "Song"), (status, Text(body.GetProperty("buttons")[0], "buttonId"), Text(body.GetProperty("buttons")[0], "name")));

        (status, body) = await Send("POST", $"buttons/{_song.Id}/play");
        // Play attaches an execution to the button; its id is kept to look up the first run after
        // restart.
        var first = _song.Execution!.ExecutionId;
        Assert.Equal((202, "accepted", first.ToString()), (status, Text(body, "result"), Text(body, "executionId")));
        // The player was called once, with the song itself.
        Assert.Equal([_song], _media.Calls("PlayAsync").Select(args => args[0]));
        (status, body) = await Send("GET", "status");
        Assert.Equal((200, "ready", _song.Id.ToString()), (status, Text(body, "status"), Text(body.GetProperty("executions")[0], "buttonId")));

        (status, body) = await Send("POST", $"buttons/{_song.Id}/restart");
        Assert.Equal((202, _song.Execution!.ExecutionId.ToString()), (status, Text(body, "executionId")));
        // Restart creates a new execution, and the replaced one is then reported as finished by an
        // explicit stop.
        Assert.NotEqual(first, _song.Execution.ExecutionId);
        (status, body) = await Send("GET", $"executions/{first}");
        Assert.Equal((200, "finished", "explicit_stop"), (status, Text(body, "state"), Text(body, "terminalStatus")));

        (status, body) = await Send("POST", $"buttons/{_song.Id}/stop");
        // Stop answers 200 rather than 202 and leaves no active media items.
        Assert.Equal((200, "stopped"), (status, Text(body, "changedState")));
        Assert.Empty(_vm.ActiveMediaItems);
    }

    [Theory]
    [InlineData("pause")]
    [InlineData("resume")]
    public async Task PauseAndResumeOfTheCurrentRunNeedThePlayers(string action)
    {
        await Send("POST", $"buttons/{_song.Id}/play");

        // With $$ single braces stay literal JSON and double braces insert the current execution
        // id.
        var (status, body) = await Send("POST", $"buttons/{_song.Id}/{action}", $$"""{"executionId":"{{_song.Execution!.ExecutionId}}"}""");

        // The fake media service is no MediaService, whose fades pause and resume.
        Assert.Equal((503, "playback_unavailable"), (status, Text(body, "error")));
    }

    /// <summary>
    /// The rows cover a Host of localhost, a foreign Origin, an unknown button, pause without an
    /// execution id, play naming an unknown execution, lookups of unknown and malformed execution
    /// ids, a malformed button id, a sync body missing its fields, POST on the list, and DMX sync
    /// on a button without DMX or on an unknown one.
    /// </summary>
    [Theory]
    [InlineData("GET", "status", null, "Host", "localhost", 403, "local_clients_only")]
    [InlineData("POST", "buttons/{song}/play", null, "Origin", "http://example.com", 403, "local_clients_only")]
    [InlineData("POST", "buttons/6f1c2a4e-8f7b-4a53-9d0e-2b1a3c4d5e6f/play", null, null, null, 404, "button_not_found")]
    [InlineData("POST", "buttons/{song}/pause", """{"fadeOutMs":100}""", null, null, 400, "execution_id_required")]
    [InlineData("POST", "buttons/{song}/play", """{"executionId":"6f1c2a4e-8f7b-4a53-9d0e-2b1a3c4d5e6f"}""", null, null, 404, "execution_not_found")]
    [InlineData("GET", "executions/6f1c2a4e-8f7b-4a53-9d0e-2b1a3c4d5e6f", null, null, null, 404, "execution_not_found")]
    [InlineData("GET", "executions/xyz", null, null, null, 400, "invalid_execution_id")]
    [InlineData("POST", "buttons/not-a-guid/play", null, null, null, 400, "invalid_button_id")]
    [InlineData("POST", "buttons/{song}/dmx/sync", """{"executionId":"6f1c2a4e-8f7b-4a53-9d0e-2b1a3c4d5e6f"}""", null, null, 400, "invalid_dmx_sync")]
    [InlineData("POST", "buttons", null, null, null, 405, "method_not_allowed")]
    [InlineData("POST", "buttons/{song}/dmx/sync", Sync, null, null, 409, "dmx_not_active")]
    [InlineData("POST", "buttons/6f1c2a4e-8f7b-4a53-9d0e-2b1a3c4d5e6f/dmx/sync", Sync, null, null, 404, "button_not_found")]
    public async Task RefusedRequestsGetTheirError(string method, string path, string? json, string? header, string? value, int status, string error)
    {
        // The Host value gets the API's port appended so only the name differs from what the
        // client sends; {song} becomes the real button id.
        var reply = await Send(method, path.Replace("{song}", _song.Id.ToString()), json, header is null ? [] : [(header, header == "Host" ? $"{value}:{_vm.LocalApi.Port}" : value!)]);

        Assert.Equal((status, error), (reply.Status, Text(reply.Body, "error")));
        // No refused request reached the player.
        Assert.Empty(_media.Calls("PlayAsync"));
    }

    [Fact]
    public async Task PlayingBeyondThePlanIsRefused()
    {
        // The song, two DMX buttons and GuestMaxButtons more media buttons make GuestMaxButtons +
        // 3 buttons; with that, the DMX play and the media play are both refused.
        var lights = new MediaButton { Label = "Lights", DmxTimelineId = Guid.NewGuid() };
        _vm.Playlists[0].Buttons.Add(lights);
        _vm.Playlists[0].Buttons.Add(new MediaButton { Label = "More lights", DmxTimelineId = Guid.NewGuid() });
        for (var i = 0; i < MainWindowViewModel.GuestMaxButtons; i++) _vm.Playlists[0].Buttons.Add(new MediaButton { FilePath = _song.FilePath });

        var dmx = await Send("POST", $"buttons/{lights.Id}/play");
        var media = await Send("POST", $"buttons/{_song.Id}/play");

        Assert.Equal((403, "dmx_plan_required", "Dmx_AssociationLimitReached"), (dmx.Status, Text(dmx.Body, "error"), Text(dmx.Body, "message")));
        Assert.Equal((403, "license_limit_exceeded"), (media.Status, Text(media.Body, "error")));
        Assert.Empty(_media.Calls("PlayAsync"));
    }

    [Fact]
    public async Task ASecondCommandWhileOneRunsIsRefused()
    {
        var playing = new TaskCompletionSource();
        // PlayAsync now returns a task that stays pending until SetResult, holding the first
        // command open.
        _media.Returns["PlayAsync"] = playing.Task;
        var first = Send("POST", $"buttons/{_song.Id}/play");
        // Waiting up to 5 seconds for the fake's call proves the first command is inside the
        // handler before the second is sent.
        Assert.True(SpinWait.SpinUntil(() => _media.Calls("PlayAsync").Any(), 5000));

        var second = await Send("POST", $"buttons/{_song.Id}/stop");
        // Released only after the second reply, so the first command can then complete with 202.
        playing.SetResult();

        Assert.Equal((409, "command_in_progress"), (second.Status, Text(second.Body, "error")));
        Assert.Equal(202, (await first).Status);
    }

    [Fact]
    public async Task AppliedSettingsAreKeptAndTurningTheApiOffStopsIt()
    {
        _vm.LocalApi.Enabled = false;

        // Applying both writes the switch back to AppSettings and stops the server, so a new
        // request cannot connect.
        await _vm.ApplyLocalApiAsync();

        Assert.False(_vm.AppSettings.LocalApiEnabled);
        await Assert.ThrowsAsync<HttpRequestException>(() => _http.GetAsync("status"));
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
        // A separate settings view model, so applying never touches the running server.
        var settings = new LocalApiSettingsViewModel { IpAddress = ip, Port = port };

        // The handler is a stub answering 200 with an empty body; the result says whether the
        // address and port passed the checks.
        Assert.Equal(applied, await settings.ApplyAsync((_, _, _) => Task.FromResult(new LocalApiReply(200, new { }))));
        Assert.Equal(status, settings.Status);
    }
}
