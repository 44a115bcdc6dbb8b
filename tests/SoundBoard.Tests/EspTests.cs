/*
 * Runs the ESP DMX board service end to end against an EspNode board that answers on its own
 * loopback address over Wi-Fi and through a UsbLink that reaches it as a serial port. Each test
 * builds a fresh node with small page and chunk sizes, so paging and chunked uploads really
 * happen, and points the static discovery address at it; Dispose tears the link and node down.
 * Board, Run and Upload give the single scanned board, a raw timeline command and an uploaded
 * payload. The tests cover scanning and configuration, the network monitor, uploads and the
 * archive, player commands, editor and button playback, group selection, the battery log, and
 * firmware catalogue download and validation.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EspNode;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.Tests;

/// <summary>
/// Against the stand-in board (stubs/EspNode), one per test on the board's fixed port 6455 at a loopback address of
/// its own (127.x.y.z), so test runs side by side do not meet. Not beside other tests: a view model's start sets the
/// discovery address from its settings (empty = broadcast).
/// </summary>
[CollectionDefinition(nameof(EspTests), DisableParallelization = true), Collection(nameof(EspTests))]
public sealed class EspTests : IDisposable
{
    /// <summary>
    /// The first and last octets come from 1 to 254 and the middle one from 0 to 255, giving each
    /// instance a random 127.x.y.z address.
    /// </summary>
    private readonly IPAddress address = new([127, (byte)Random.Shared.Next(1, 255), (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(1, 255)]);
    private readonly Node node;
    private readonly UsbLink usb;
    private readonly EspDmxDeviceService service;

    public EspTests()
    {
        // With PageSize 2, three timelines or three groups span two pages. MaxChunkBytes 16 splits
        // every upload into many chunks.
        node = new(address) { PageSize = 2, MaxChunkBytes = 16 };
        usb = new(node);
        service = new(new Usb(usb.Path));
        EspDmxDeviceService.DiscoveryAddress = address.ToString();
    }

    public void Dispose()
    {
        usb.Dispose();
        node.Dispose();
    }

    /// <summary>
    /// Reports one healthy Espressif device on the link's path, which the scan must match with the
    /// Wi-Fi sighting.
    /// </summary>
    private sealed class Usb(string port) : IDmxUsbDiscovery
    {
        public Task<IReadOnlyList<DmxUsbDevice>> ScanAsync(CancellationToken token) =>
            Task.FromResult<IReadOnlyList<DmxUsbDevice>>([new(@"USB\VID_303A&PID_1001\1", $"ESP32 ({port})", port, "Espressif", true)]);
    }

    /// <summary>
    /// Calls the callback straight away on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context. This lets the cancellation test cancel during the upload
    /// itself.
    /// </summary>
    private sealed class Progress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    /// <summary>
    /// Assert.Single requires the USB and Wi-Fi sightings of one board to merge into a single
    /// device.
    /// </summary>
    private async Task<EspDmxDevice> Board() => Assert.Single((await service.ScanAsync(default)).Devices);

    private Task<JsonElement> Run(EspDmxDevice board, string command, Dictionary<string, object?>? fields = null, EspDmxTransport route = EspDmxTransport.Wifi) =>
        service.TimelineCommandAsync(board, command, fields, default, route);

    private async Task<EspTimelinePayload> Upload(EspDmxDevice board, EspTimelinePayload? payload = null)
    {
        // Each default upload gets a fresh id, so repeated uploads store separate timelines.
        payload ??= EspTimelinePayload.Example() with { Id = Guid.NewGuid().ToString("N") };
        await EspTimelineTransfer.UploadAsync(service, board, payload, 0, EspDmxTransport.Wifi, null, default);
        return payload;
    }

    [Fact]
    public async Task ScanFindsTheBoardOverUsbAndWifiAndConfiguresItOverUsb()
    {
        var board = await Board();

        // The connection text names both routes, showing that the device was merged.
        Assert.Equal(("a1b2c3d4e5f6", address.ToString(), $"USB {usb.Path} + Wi-Fi", true), (board.Id, board.Ip, board.Connection, board.BatteryLogSupported));
        // The save goes over USB and must change the node's number and name.
        await service.SaveAsync(board, new(7, "Stage left", null, null), default);
        Assert.Equal((7, "Stage left"), (node.Number, node.Name));
    }

    [Fact]
    public async Task NetworkMonitorListsTheBoard()
    {
        using var monitor = new EspNetworkMonitor(EspDmxDeviceService.ScanNetworkAsync);
        monitor.SetEnabled(true);
        var snapshot = monitor.Snapshot();
        // Polls up to 100 times, 100 ms apart, while the monitor reports that it is still
        // initializing.
        for (var i = 0; i < 100 && snapshot.Initializing; i++, snapshot = monitor.Snapshot()) await Task.Delay(100);

        Assert.Equal("a1b2c3d4e5f6", Assert.Single(snapshot.Scan.Devices).Id);
    }

    [Fact]
    public async Task CompiledLibraryTimelineUploadsInChunksAndTheArchiveReadsItBack()
    {
        var board = await Board();
        var timeline = JsonSerializer.Deserialize<DmxTimelineDocument>("""
            {"Name":"Show","Loop":true,"Version":1,"Tracks":[{"Id":"6f1c1d1e-0000-0000-0000-000000000001","Name":"Par","ProfileName":"Par","Address":1,
             "Mode":{"Name":"3ch","Channels":[{"Offset":1,"Name":"Red","Function":"Red"},{"Offset":2,"Name":"Green","Function":"Green"},{"Offset":3,"Name":"Blue","Function":"Blue"}]},
             "Segments":[{"Name":"Red","Start":0,"Duration":2,"Values":[{"Offset":1,"Name":"Red","Value":255,"Function":"Red","IsOverride":true},
              {"Offset":2,"Name":"Green","Value":0,"Function":"Green","IsOverride":true},{"Offset":3,"Name":"Blue","Value":10,"Function":"Blue","IsOverride":true}]}]}]}
            """)!;
        var payload = await Upload(board, EspLibraryTimelineCompiler.Compile(new DmxLibraryEntry(Guid.NewGuid(), timeline)));

        var row = Assert.Single((await EspTimelineArchive.ReadAsync(service, board, EspDmxTransport.Wifi, default)).GetProperty("timelines").EnumerateArray());
        // The archive row must match the payload's id, byte count and SHA-256 at revision 1, with
        // 2000 ms taken from the two-second segment and looping kept.
        Assert.Equal((payload.Id, 1, payload.Bytes.Length, 2000, true, payload.Sha256),
            (row.GetProperty("id").GetString(), row.GetProperty("revision").GetInt32(), row.GetProperty("bytes").GetInt32(),
             row.GetProperty("duration_ms").GetInt32(), row.GetProperty("loop").GetBoolean(), row.GetProperty("sha256").GetString()));
    }

    [Fact]
    public async Task CancelledUploadIsAbortedOnTheBoard()
    {
        var board = await Board();
        using var cancel = new CancellationTokenSource();

        // The first progress report cancels the token, so the upload stops partway. The board must
        // then show an idle upload state and store no timeline.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => EspTimelineTransfer.UploadAsync(service, board, EspTimelinePayload.Example(), 0,
            EspDmxTransport.Wifi, new Progress(_ => cancel.Cancel()), cancel.Token));
        var status = await Run(board, "player_status");
        Assert.Equal("idle", status.GetProperty("upload_state").GetString());
        Assert.Empty((await EspTimelineArchive.ReadAsync(service, board, EspDmxTransport.Wifi, default)).GetProperty("timelines").EnumerateArray());
    }

    [Fact]
    public async Task ArchiveReadJoinsEveryPageAndSizesAnUpload()
    {
        var board = await Board();
        // Three timelines with a page size of 2 force the archive read onto a second page.
        var payloads = new[] { await Upload(board), await Upload(board), await Upload(board) };

        var archive = await EspTimelineArchive.ReadAsync(service, board, EspDmxTransport.Wifi, default);
        // The joined list must hold every id in sorted order, and a next_offset of 0 marks that no
        // page remains.
        Assert.Equal(payloads.Select(p => p.Id).Order(), archive.GetProperty("timelines").EnumerateArray().Select(t => t.GetProperty("id").GetString()));
        Assert.Equal(0, archive.GetProperty("next_offset").GetInt32());
        // Pins the space that RequiredBytes computes for this archive together with the three
        // payloads.
        Assert.Equal(3 * 4096 + 8192, EspTimelineArchive.RequiredBytes(archive, payloads));
    }

    [Fact]
    public async Task PlayerCommandsSelectPlayPauseStopClearAndDelete()
    {
        var board = await Board();
        var payload = await Upload(board);
        var timeline = new Dictionary<string, object?> { ["timeline_id"] = payload.Id, ["revision"] = 1 };
        async Task<string?> State(string command, Dictionary<string, object?>? fields = null) =>
            (await Run(board, command, fields)).GetProperty("player_state").GetString();

        Assert.Equal("stopped", await State("player_select", timeline));
        Assert.Equal("playing", await State("player_play"));
        // Selecting while playing is refused with the stop_before_select code, which
        // EspDmxCommandException exposes.
        Assert.Equal("stop_before_select", (await Assert.ThrowsAsync<EspDmxCommandException>(() => Run(board, "player_select", timeline))).Code);
        Assert.Equal("paused", await State("player_pause"));
        Assert.Equal("stopped", await State("player_stop"));
        // Clearing takes the player from stopped back to idle, and the delete that follows leaves
        // the archive empty.
        Assert.Equal("idle", await State("player_clear"));
        await Run(board, "timeline_delete", timeline);
        Assert.Empty((await EspTimelineArchive.ReadAsync(service, board, EspDmxTransport.Wifi, default)).GetProperty("timelines").EnumerateArray());
    }

    [Fact]
    public async Task EditorPlaybackPlaysTheStoredTimelineOnTheHostClockUntilStopped()
    {
        var board = await Board();
        var id = Guid.NewGuid();
        await Upload(board, EspTimelinePayload.Example() with { Id = id.ToString("N") });
        using var stop = new CancellationTokenSource();
        var ready = new TaskCompletionSource();
        DmxTimelinePlayer? clock = null;

        // Starts editor playback of the stored timeline at 2 s. The started callback hands back
        // the host clock, and the ready callback fires once the board is playing.
        var run = new DmxEditorPlayback(service).RunAsync([], id, 2, started => clock = started, () => ready.TrySetResult(), stop.Token);
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(15));
        var status = await Run(board, "player_status");
        // The board must play the requested timeline, and the clock's 12-second duration must
        // match the example payload.
        Assert.Equal(("playing", id.ToString("N"), 12d), (status.GetProperty("player_state").GetString(), status.GetProperty("timeline_id").GetString(), clock!.Duration));
        // The clock starts at 2 s plus the time taken to reach the board; the board follows it.
        Assert.InRange(status.GetProperty("position_ms").GetInt64() - clock.Position * 1000, -250, 50);
        stop.Cancel();
        // Cancelling makes the run end with a cancellation, and the board must be left stopped.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal("stopped", (await Run(board, "player_status")).GetProperty("player_state").GetString());
    }

    [Fact]
    public async Task MediaButtonPlaysItsTimelineOnTheWifiTargetAndPausesAndStopsWithIt()
    {
        var board = await Board();
        var root = Directory.CreateTempSubdirectory().FullName;
        // Saving the board as a playback target under root lets button playback find it by its
        // Wi-Fi route.
        new EspPlaybackTargets(root).Save([board]);
        var button = new MediaButton { DmxTimelineId = Guid.NewGuid(), IsPlaying = true };
        await Upload(board, EspTimelinePayload.Example() with { Id = button.DmxTimelineId.Value.ToString("N") });
        var playback = new DmxButtonPlayback(new AppSettings { DmxButtonsUseWifi = true }, new DmxLibraryService(root), espService: service);
        async Task<string?> Reaches(string state)
        {
            // Polls the board's player state up to 100 times, 100 ms apart, then returns whatever
            // state it last reached.
            for (var i = 0; i < 100 && (await Run(board, "player_status")).GetProperty("player_state").GetString() != state; i++) await Task.Delay(100);
            return (await Run(board, "player_status")).GetProperty("player_state").GetString();
        }

        playback.Start(button);
        Assert.Equal("playing", await Reaches("playing"));
        // Pausing the button alone, without a call to playback, must pause the board.
        button.IsPaused = true;
        Assert.Equal("paused", await Reaches("paused"));
        await playback.StopAsync(button);
        Assert.Equal("stopped", await Reaches("stopped"));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task GroupSelectionIsReadAcrossPagesAndWrittenBack()
    {
        var board = await Board();
        Guid[] groups = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        // Uploads a timeline that names three groups, which with a page size of 2 must be read
        // across two pages.
        await Upload(board, EspTimelineBinary.Create(Guid.NewGuid().ToString("N"), 1000, false, [1, 2, 3], [(0, [0, 0, 0])], groups));
        var engine = new EspDeviceGroups(service, board, EspDmxTransport.Wifi);

        var selection = await engine.ReadAsync(default);
        Assert.Equal(groups.Order(), selection.Available.Order());
        // WriteAsync returns the new revision, which must then read back with only the second
        // group enabled.
        Assert.Equal(1, await engine.WriteAsync(selection with { AllGroups = false, Enabled = [groups[1]] }, default));
        var written = await engine.ReadAsync(default);
        Assert.Equal((1, false, groups[1]), (written.Revision, written.AllGroups, Assert.Single(written.Enabled)));
    }

    [Fact]
    public async Task BatteryLogStartsAndIsReadOverUsb()
    {
        var board = await Board();

        // Starting the battery log needs the confirm field, and every battery command here goes
        // over USB.
        await Run(board, "battery_log_start", new() { ["confirm"] = true }, EspDmxTransport.Usb);
        var status = await Run(board, "battery_log_status", route: EspDmxTransport.Usb);
        var rows = (await Run(board, "battery_log_read", new() { ["session"] = status.GetProperty("session").GetString(), ["offset"] = 0 }, EspDmxTransport.Usb))
            .GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().Select(v => v.GetInt64()).ToArray()).ToArray();
        Assert.Equal((true, 2), (status.GetProperty("active").GetBoolean(), status.GetProperty("count").GetInt32()));
        // Pins two fields of the first logged row as the node reports them, along with an active
        // status and two rows.
        Assert.Equal((1L, 1L), (rows[0][0], rows[0][6] >> 8));
    }

    /// <summary>
    /// Builds catalogue JSON with schema 1, one 1.0.0 release and optional text for the previous
    /// releases.
    /// </summary>
    private static string Catalog(Dictionary<string, byte[]> files, string previous = "") =>
        $$"""{"schema":1,"releases":[{{Release("1.0.0", files)}}],"previousReleases":[{{previous}}]}""";

    /// <summary>
    /// Lists each file with its length and its SHA-256 as upper-case hex, so a download can be
    /// checked against them.
    /// </summary>
    private static string Release(string version, Dictionary<string, byte[]> files) =>
        $$"""{"hardware":"{{EspFirmwareUpdates.Gpio3}}","version":"{{version}}","chip":"esp32s3","layout":"{{EspFirmwareUpdates.Layout}}","files":[{{string.Join(",",
            files.Select(f => $$"""{"name":"{{f.Key}}","size":{{f.Value.Length}},"sha256":"{{Convert.ToHexString(SHA256.HashData(f.Value))}}"}"""))}}]}""";

    /// <summary>
    /// The partition table comes from the copied app assets, unlike the two tiny byte arrays.
    /// </summary>
    private static Dictionary<string, byte[]> Files() => new()
    {
        ["application.bin"] = [1, 2, 3],
        ["bootloader.bin"] = [4],
        ["partition-table.bin"] = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "DmxFirmware", "partition-table.bin")),
    };

    [Fact]
    public async Task FirmwareCatalogueOffersTheUpdateAndDownloadsOnlyVerifiedFiles()
    {
        var files = Files();
        var catalog = Encoding.UTF8.GetBytes(Catalog(files));
        // Binds port 0 to get a free port from the OS, then frees it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                // Serves the catalogue at its path and any other path by file name from the
                // dictionary. Later changes to the dictionary therefore change what is downloaded.
                await context.Response.OutputStream.WriteAsync(path == "/firmware/catalog.json" ? catalog : files[Path.GetFileName(path)]);
                context.Response.Close();
            }
        });
        // The catalogue address is static and is pointed at the local server.
        EspFirmwareUpdates.Catalog = $"http://127.0.0.1:{port}/firmware/catalog.json";
        var updates = new EspFirmwareUpdates();
        var board = new EspDmxDevice("a1b2c3d4e5f6", 1, "Board", "mediaboard-dmx-probe-0.9.4", "", true, "", "", true);

        // Picks the release whose hardware fits this board, which must count as newer than the
        // board's firmware.
        var release = Assert.Single((await updates.CheckAsync()).Releases, r => r.Hardware == EspFirmwareUpdates.HardwareFor(board));
        Assert.True(EspFirmwareUpdates.IsNewer(release, board.Firmware));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(await updates.DownloadAsync(release), "application.bin")));
        // After the catalogue was read, the bootloader served no longer matches its listed hash,
        // so the download must be refused.
        files["bootloader.bin"] = [5];
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release));
    }

    /// <summary>
    /// Cases: a wrong chip. Every size of 1, such as the one-byte bootloader, changed to 0. A
    /// previous release that repeats version 1.0.0. Validate must refuse each catalogue.
    /// </summary>
    [Theory]
    [InlineData("\"chip\":\"esp32s3\"", "\"chip\":\"esp32\"")]
    [InlineData("\"size\":1,", "\"size\":0,")]
    [InlineData("\"previousReleases\":[]", "\"previousReleases\":[RELEASE]")]
    public void FirmwareCatalogueChecksRefuseAnUnfitCatalogue(string from, string to)
    {
        var files = Files();
        var json = Catalog(files).Replace(from, to).Replace("RELEASE", Release("1.0.0", files));

        Assert.Throws<InvalidDataException>(() => EspFirmwareUpdates.Validate(
            JsonSerializer.Deserialize<EspFirmwareCatalog>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!));
    }
}
