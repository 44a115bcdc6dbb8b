/*
 * Checks the app's DMX features: profile catalogue storage and exchange, guest limits on DMX
 * buttons, USB adapter discovery and choice, group evaluation, timeline storage, curves and
 * frames, the library archive, and the serial connection manager. Each test instance gets its own
 * temporary directory, which Dispose deletes recursively, and every store is built under it. The
 * helpers Fixture, Segment and Group build small two-channel tracks and groups. FakeTransport
 * records every frame it is sent and can be made to throw. PseudoTerminal opens a POSIX
 * pseudo-terminal so the real serial writer has an end the test can read, and Until polls a
 * condition for a few seconds.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

public sealed class DmxTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a fresh directory and
    /// never sees another test's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dmx-").FullName;
    public void Dispose() => Directory.Delete(_root, true);
    /// <summary>
    /// A new store is built on every call, so each Load reads back what was written to disk and not
    /// state held in memory.
    /// </summary>
    private DmxProfileStore Store() => new(Path.Combine(_root, "dmx", "profiles.json"));
    /// <summary>
    /// An empty JSON object used as the share baseline where a test only needs the share record to
    /// exist.
    /// </summary>
    private static readonly JsonElement Baseline = JsonDocument.Parse("{}").RootElement;

    [Fact]
    public void FirstLoadSeedsTheCatalogueAndUserEditsLoadAgain()
    {
        // Loading from an empty directory seeds the built-in catalogue, which is compared by name
        // and in order.
        var seeded = Store().Load();
        Assert.Equal(DmxProfilesPreview.CreateCatalogue().Select(p => p.Name), seeded.Select(p => p.Name));
        seeded[0].Name = "Renamed";
        // Saves every profile except index 1 and passes index 1's id as deleted. After reload the
        // old index 2 sits at index 1, so only the renamed profile should carry a modification
        // time.
        Store().SaveUserEdits(seeded.Where((_, i) => i != 1), [seeded[1].Id]);

        var reloaded = Store().Load();
        Assert.Equal(seeded.Count - 1, reloaded.Count);
        Assert.Equal("Renamed", reloaded[0].Name);
        Assert.NotNull(reloaded[0].LastModifiedUtc);
        Assert.Null(reloaded[1].LastModifiedUtc);
        Assert.DoesNotContain(reloaded, p => p.Id == seeded[1].Id);
    }

    [Fact]
    public void AnOlderCatalogueGainsTheLaterBuiltInFixtures()
    {
        var own = new DmxProfileDraft { Name = "Own" };
        own.Modes.Add(DmxGroupEvaluation.CreateMode());
        Directory.CreateDirectory(Path.Combine(_root, "dmx"));
        // Writes a catalogue by hand with BuiltInRevision 12 that holds only a user profile. Load
        // must append the one fixture added after that revision and rewrite the file at revision
        // 13.
        File.WriteAllText(Path.Combine(_root, "dmx", "profiles.json"), JsonSerializer.Serialize(new DmxProfileStore.Catalogue(1, [own], 12)));

        Assert.Equal(["Own", DmxPerimetraleProfile.Create().Name], Store().Load().Select(p => p.Name));
        Assert.Equal(13, JsonSerializer.Deserialize<DmxProfileStore.Catalogue>(File.ReadAllText(Path.Combine(_root, "dmx", "profiles.json")))!.BuiltInRevision);
    }

    /// <summary>
    /// The first case renames a shared profile that may not be edited. The second deletes a shared
    /// profile that may be edited. Both saves must throw.
    /// </summary>
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void SharedProfilesRefuseReadOnlyEditsAndDeletes(bool canEdit, bool delete)
    {
        var profiles = Store().Load();
        SharedDmxStateStore.Save(_root, [new("scope", Guid.NewGuid(), "profile", profiles[0].Id, canEdit, true, Baseline)]);
        profiles[0].Name = "Changed";

        Assert.Throws<InvalidOperationException>(() => Store().SaveUserEdits(delete ? profiles.Skip(1) : profiles, []));
    }

    [Fact]
    public void ExportedProfilesImportSkippingKnownAndRenamingClashes()
    {
        var catalogue = DmxProfilesPreview.CreateCatalogue();
        // catalogue[0] is exported unchanged and should be skipped as already known. The copy of
        // catalogue[1] with a different manufacturer clashes with it, so it comes back alone,
        // under a new id and with the " (imported 1)" suffix.
        var changed = catalogue[1].Copy();
        changed.Manufacturer = "Other";
        var path = Path.Combine(_root, "fixtures.mbprofiles");
        DmxProfileExchange.Export(path, [catalogue[0], changed]);

        var added = Assert.Single(DmxProfileExchange.PrepareImport(DmxProfileExchange.Parse(File.ReadAllText(path)), catalogue));
        Assert.Equal(catalogue[1].Name + " (imported 1)", added.Name);
        Assert.NotEqual(catalogue[1].Id, added.Id);
    }

    /// <summary>
    /// The first file is refused for its Version of 2. The second keeps version 1 but puts its only
    /// channel at offset 2.
    /// </summary>
    [Theory]
    [InlineData("""{"Version":2,"Profiles":[{"Name":"A","Modes":[{"Name":"M","Channels":[{"Offset":1,"Name":"D","Function":"Dimmer"}]}]}]}""")]
    [InlineData("""{"Version":1,"Profiles":[{"Name":"A","Modes":[{"Name":"M","Channels":[{"Offset":2,"Name":"D","Function":"Dimmer"}]}]}]}""")]
    public void ProfileFilesThatAreNotValidAreRefused(string json) =>
        Assert.Throws<InvalidDataException>(() => DmxProfileExchange.Parse(json));

    [Fact]
    public void AGuestPlaysOneDmxButtonOnly()
    {
        var settings = new AppSettings();
        MediaButton first = new() { DmxTimelineId = Guid.NewGuid() }, second = new() { DmxTimelineId = Guid.NewGuid() }, plain = new();
        var buttons = new List<MediaButton> { first, plain };
        var access = new DmxButtonAccess(() => buttons, () => false, settings);

        // With one DMX button in the list that button may play, and a button without a timeline
        // cannot be assigned.
        Assert.True(access.CanPlay(first));
        Assert.False(access.CanAssign(plain));
        buttons.Add(second);
        // Once a second DMX button exists, neither may play until Choose picks one.
        Assert.False(access.CanPlay(first) || access.CanPlay(second));
        // Playback takes access.CanPlay as its start gate. A refused start is reported through
        // Failed with BlockedMessage rather than thrown.
        var playback = new DmxButtonPlayback(settings, new DmxLibraryService(_root), canStart: access.CanPlay);
        string? refused = null;
        playback.Failed += message => refused = message;
        playback.Start(first);
        Assert.Equal(DmxButtonAccess.BlockedMessage, refused);
        access.Choose(second);
        Assert.True(access.CanPlay(second) && !access.CanPlay(first));
        // Choose accepts one button only, so passing two throws.
        Assert.Throws<InvalidOperationException>(() => access.Choose([first, second]));
        Assert.True(new DmxButtonAccess(() => buttons, () => true, settings).CanPlay(first));
    }

    /// <summary>
    /// Cases: an FTDI USB id yields COM7. An FTDIBUS id with a lower-case "com12" is normalised to
    /// COM12. An ACPI serial port is not USB. An unhealthy device is rejected. A name with text
    /// after the port is rejected. Each failing case yields null.
    /// </summary>
    [Theory]
    [InlineData(@"USB\VID_0403&PID_6001\A1", "USB Serial Port (COM7)", true, "COM7")]
    [InlineData(@"FTDIBUS\VID_0403+A1\0000", "USB Serial Port (com12)", true, "COM12")]
    [InlineData(@"ACPI\PNP0501\1", "Communications Port (COM1)", true, null)]
    [InlineData(@"USB\VID_0403&PID_6001\A1", "USB Serial Port (COM7)", false, null)]
    [InlineData(@"USB\VID_0403&PID_6001\A1", "USB Serial Port (COM7) extra", true, null)]
    public void OnlyHealthyUsbSerialPortsAreAdapters(string id, string name, bool healthy, string? port) =>
        Assert.Equal(port, DmxUsbDiscovery.Parse(id, name, "FTDI", healthy)?.Port);

    [Fact]
    public async Task TheDeviceChoiceKeepsAnUnpluggedAdapterAndSavesTheSelection()
    {
        // The settings remember a device that the scan no longer reports.
        var settings = new AppSettings { DmxUsbDeviceId = "gone", DmxUsbDeviceName = "Old (COM3)" };
        var adapter = new DmxUsbDevice("usb1", "Adapter (COM7)", "COM7", "", true);
        var model = new DmxDeviceSettingsViewModel(settings, new FakeDiscovery([adapter]));
        await model.RefreshAsync(CancellationToken.None);

        // The list puts the empty-id entry first, then the scanned adapter, then the remembered
        // absent device. The absent device stays selected but is marked not present, and choosing
        // another device writes its id and name back to the settings.
        Assert.Equal(["", "usb1", "gone"], model.Devices.Select(d => d.Id));
        Assert.False(model.SelectedDevice!.IsPresent);
        model.SelectedDevice = adapter;
        Assert.Equal(("usb1", "Adapter (COM7)"), (settings.DmxUsbDeviceId, settings.DmxUsbDeviceName));
    }

    [Fact]
    public void AGroupOffersOnlyTheFunctionsItsFixturesReceive()
    {
        var preview = new DmxEditorPreview();
        var group = new DmxTimelineTrack { Id = Guid.NewGuid(), IsGroup = true, Mode = DmxGroupEvaluation.CreateMode() };
        preview.Tracks.Add(group);
        preview.Tracks.Add(new DmxTimelineTrack { Id = Guid.NewGuid(), GroupId = group.Id, Mode = DmxProfilesPreview.CreateShowtecPar56().Modes[0] });
        // Selecting the group builds the inspector's mode from the channels that its member
        // fixtures have.
        preview.SelectedTrack = group;

        // The par has red, green and blue but no dimmer, so the group dimmer scales its colours.
        Assert.Equal(["Dimmer", "Red", "Green", "Blue"], preview.InspectorMode!.Channels.Select(c => c.Function));
    }

    [Fact]
    public void DeletingASharedTimelineIsRefused()
    {
        var id = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(_root, "dmx"));
        // Records the timeline id as shared, which Delete must refuse.
        SharedDmxStateStore.Save(_root, [new("scope", Guid.NewGuid(), "timeline", id, true, true, Baseline)]);

        Assert.Throws<InvalidOperationException>(() => new DmxLibraryService(_root).Delete(id));
    }

    [Fact]
    public async Task KeepAliveSendsBlackoutWhileIdleYieldsToOneLeaseAndClosesOnAWriteFailure()
    {
        var transport = new FakeTransport();
        using var manager = new DmxConnectionManager(() => transport);
        // Keep-alive opens the port and keeps sending all-zero 513-byte frames, a DMX start code
        // and 512 channels, while no lease holds the port.
        manager.SetKeepAlive("COM7");
        await Until(() => transport.Count >= 3);
        Assert.All(transport.Frames(), f => Assert.Equal(new byte[513], f));

        using (var lease = manager.CreateLease())
        {
            lease.Open("COM7");
            // While one lease holds the port, a second lease cannot open it.
            Assert.Throws<InvalidOperationException>(() => manager.CreateLease().Open("COM7"));
            var frame = new byte[513];
            frame[5] = 77;
            lease.Send(frame);
            // The lease's frame goes through the same transport, so the last recorded frame
            // carries the 77 at index 5.
            Assert.Equal(77, transport.Frames()[^1][5]);
        }
        // After the lease is disposed the manager is still enabled on the port, so keep-alive
        // resumes.
        Assert.Equal((true, "COM7"), (manager.State.Enabled, manager.ActivePort));

        // Setting Fail makes Send throw IOException. The manager must then disable itself, dispose
        // the transport and clear the active port.
        transport.Fail = true;
        await Until(() => !manager.State.Enabled);
        Assert.True(transport.Disposed);
        Assert.Null(manager.ActivePort);
    }

    [Fact]
    public async Task TheFixtureTestWritesDmxFramesToTheSerialPortAndEndsInBlackout()
    {
        using var pty = new PseudoTerminal();
        var output = new DmxTestOutput();
        using var stop = new CancellationTokenSource();
        // The pty's slave path is passed as the serial port name, and the start callback lights
        // channel 12 at 200.
        var run = output.RunAsync(pty.Path, () => output.SetChannel(12, 200), stop.Token);

        // Frames are read until index 12 holds 200. A sum of 200 then proves that no other byte,
        // the start code included, is non-zero.
        var lit = await Task.Run(() => { byte[] frame; do frame = pty.ReadFrame(); while (frame[12] != 200); return frame; }).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(200, lit.Sum(b => b));
        stop.Cancel();
        await run;
        // After cancellation, frames are read until channel 12 drops to 0. The frame must be all
        // zero and the shared manager must have released the port.
        var last = await Task.Run(() => { byte[] frame; do frame = pty.ReadFrame(); while (frame[12] != 0); return frame; }).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new byte[513], last);
        Assert.Null(DmxConnectionManager.Shared.ActivePort);
    }

    [Fact]
    public void ATimelineSurvivesItsJsonAndAGroupLoadsAtVersionTwoWithItsStrobeInPercent()
    {
        var group = Group(255);
        // A group with first channel 255 holds one fixture at address 10 with dimmer 100 and red
        // 50, and the timeline loops.
        var json = DmxTimelineStore.Serialize("Show", [group, Fixture(10, group.Id, (0, 100, 50))], loop: true);
        var path = Path.Combine(_root, "show.json");
        File.WriteAllText(path, json);

        var loaded = DmxTimelineStore.Load(path);
        Assert.Equal((2, "Show", true), (loaded.Version, loaded.Name, loaded.Loop));
        // Serializing the loaded document with indentation must reproduce the stored JSON exactly,
        // so the round trip loses nothing and Serialize writes indented JSON.
        Assert.Equal(json, JsonSerializer.Serialize(loaded, new JsonSerializerOptions { WriteIndented = true }));
        Assert.True(loaded.Tracks[0].Segments[0].Values.Single(v => v.Function == "Strobe").IsGroupStrobe);
    }

    /// <summary>
    /// Cases: a two-channel fixture at 512 needs address 513. A second segment at 1 s overlaps the
    /// first, which runs from 0 to 2 s. A segment at 3599 s ends at 3601 s, which the store refuses
    /// as too late.
    /// </summary>
    [Theory]
    [InlineData(512, 2.0)]
    [InlineData(1, 1.0)]
    [InlineData(1, 3599.0)]
    public void TimelinesPastTheUniverseOrWithOverlappingOrLateSegmentsAreRefused(int address, double secondStart) =>
        Assert.Throws<InvalidDataException>(() => DmxTimelineStore.Serialize("Show", [Fixture(address, null, (0, 1, 1), (secondStart, 1, 1))]));

    /// <summary>
    /// The dimmer ramps from 0 to 200, so the expected halfway values are Hold 0, Step start 200,
    /// Linear 100, Ease in 50, Ease out 150 and Ease in/out 100.
    /// </summary>
    [Theory]
    [InlineData("Hold", 0)]
    [InlineData("Step start", 200)]
    [InlineData("Linear", 100)]
    [InlineData("Ease in", 50)]
    [InlineData("Ease out", 150)]
    [InlineData("Ease in/out", 100)]
    public void KeyframeCurvesShapeTheRampBetweenKeyframes(string curve, int dimmerHalfway)
    {
        var segment = Fixture(1, null, (0, 0, 0)).Segments[0];
        // Keys in Values and Curves are channel offsets. Only channel 1 gets a curve, and channel
        // 2, which ramps toward 90, is expected still at 0 halfway.
        segment.Keyframes = [new() { Position = 0, Values = new() { [1] = 0, [2] = 0 }, Curves = new() { [1] = new(curve) } }, new() { Position = 1, Values = new() { [1] = 200, [2] = 90 } }];
        DmxAnimation.Validate(segment);

        Assert.Equal(new Dictionary<int, int> { [1] = dimmerHalfway, [2] = 0 }, DmxAnimation.Evaluate(segment, 0.5));
    }

    [Fact]
    public void FramesCarryTheGroupValuesToItsFixturesUnderTheirOwnOverrides()
    {
        var group = Group(128, 200);
        var own = Fixture(20, group.Id, (0, 0, 50));
        // The fixture's dimmer is no longer an override, so the group dimmer reaches it, while its
        // red of 50 stays its own.
        own.Segments[0].Values[0].IsOverride = false;

        var frame = new DmxTimelinePlayer(new DmxTimelineDocument(2, "Show", [group, Fixture(10, group.Id), own])).FrameAt(1);
        // The fixture at 10 has no segments and takes the group's 128 and 200. The fixture at 20
        // gets the group dimmer 128 with its own red 50, and the sum proves that no other channel
        // is lit.
        Assert.Equal((128, 200, 128, 50), (frame[10], frame[11], frame[20], frame[21]));
        Assert.Equal(128 + 200 + 128 + 50, frame.Sum(b => b));
    }

    [Fact]
    public void TheLibrarySavesFindsListsAndDeletesATimelineAndJournalsTheDeletion()
    {
        var library = new DmxLibraryService(_root);
        // Saving with a null id creates a new timeline and returns its id.
        var id = library.Save(null, "Show", [Fixture(1, null, (0, 255, 0))]);
        Assert.NotNull(library.Find(id)!.LastSavedUtc);
        Assert.Equal([(id, "Show")], library.List().Select(e => (e.Id, e.Timeline.Name)));

        var scope = new string('a', 64);
        Directory.CreateDirectory(Path.Combine(_root, "account-libraries"));
        // Marks a 64-character scope as the active account library, so the delete that follows is
        // journalled in that scope's deletions file.
        File.WriteAllText(Path.Combine(_root, "account-libraries", "active.json"), $$"""{"Scope":"{{scope}}"}""");
        library.Delete(id);
        Assert.Null(library.Find(id));
        Assert.Contains(id.ToString(), File.ReadAllText(Path.Combine(_root, "account-libraries", scope + ".deletions.json")));
    }

    [Theory]
    [InlineData(DmxTimelineConflictChoice.Overwrite, 200)]
    [InlineData(DmxTimelineConflictChoice.KeepCurrent, 100)]
    public void ExportedTimelinesRestoreIntoAnotherLibraryAskingOnAConflict(DmxTimelineConflictChoice choice, int dimmer)
    {
        var source = new DmxLibraryService(Path.Combine(_root, "a"));
        var target = new DmxLibraryService(Path.Combine(_root, "b"));
        var exported = source.Save(null, "Show", [Fixture(1, null, (0, 200, 0))]);
        source.Save(null, "Other", [Fixture(1, null, (0, 1, 0))]);
        // The target already holds "show" in lower case, which must count as a conflict with the
        // exported "Show".
        var local = target.Save(null, "show", [Fixture(1, null, (0, 100, 0))]);
        var archive = Path.Combine(_root, "timelines.sboard");
        // Only the selected timeline is captured, so "Other" never reaches the target.
        DmxLibraryService.ExportArchive(archive, source.CaptureSelected([source.Find(exported)!]));

        DmxTimelineConflict? asked = null;
        target.Merge(DmxLibraryService.ReadArchive(archive), conflict => { asked = conflict; return choice; });
        Assert.Equal(local, asked!.Current.Id);
        // Overwrite keeps the imported dimmer of 200 and KeepCurrent the local 100. Either way the
        // target keeps a single timeline, and the archive also brings in the "Par" profile.
        Assert.Equal(dimmer, Assert.Single(target.List()).Timeline.Tracks[0].Segments[0].Values[0].Value);
        Assert.Contains(target.Profiles.Load(), p => p.Name == "Par");
    }

    [Fact]
    public async Task AButtonsTimelinePlaysOnTheAdapterWithItsMediaAndStopsWithIt()
    {
        var library = new DmxLibraryService(_root);
        // The timeline loops, so it keeps sending frames until the button stops it.
        var button = new MediaButton { FilePath = "song.mp3", DmxTimelineId = library.Save(null, "Show", [Fixture(10, null, (0, 255, 80))], loop: true), IsPlaying = true };
        var settings = new AppSettings { DmxUsbDeviceId = "usb1", DmxButtonsUseUsb = true, DmxButtonsUseWifi = false };
        var transport = new FakeTransport();
        // The discovered device id matches the one in the settings. The transport factory returns
        // the recording transport, and the gate lists only this button, so the guest may play it.
        var playback = new DmxButtonPlayback(settings, library, new FakeDiscovery([new("usb1", "Adapter (COM7)", "COM7", "", true)]), () => transport,
            new DmxButtonAccess(() => [button], () => false, settings).CanPlay);

        playback.Start(button);
        // Address 10 puts the dimmer at frame index 10 and the red of 80 at index 11.
        await Until(() => transport.Frames().Any(f => f[10] == 255 && f[11] == 80));
        // Playback is never told to stop; clearing IsPlaying alone must end the DMX output, close
        // the transport and leave a blackout as the last frame.
        button.IsPlaying = false;
        await Until(() => transport.Disposed);
        Assert.False(playback.IsActive(button));
        Assert.Equal(new byte[513], transport.Frames()[^1]);
    }

    /// <summary>
    /// Builds a track on a Dimmer and Red mode, with one two-second segment for each (start,
    /// dimmer, red) tuple.
    /// </summary>
    private static DmxTimelineTrack Fixture(int address, Guid? group, params (double Start, int Dimmer, int Red)[] segments)
    {
        var mode = new DmxModeDraft { Name = "2 CH" };
        mode.Channels.Add(new DmxChannelDraft { Offset = 1, Name = "Dimmer", Function = "Dimmer" });
        mode.Channels.Add(new DmxChannelDraft { Offset = 2, Name = "Red", Function = "Red" });
        var track = new DmxTimelineTrack { Id = Guid.NewGuid(), Name = "Par", ProfileName = "Par", Address = address, Mode = mode, GroupId = group };
        foreach (var (start, dimmer, red) in segments) track.Segments.Add(Segment(mode, start, dimmer, red));
        return track;
    }

    /// <summary>
    /// The values are applied in order to offsets 1 to n. A channel beyond the given values takes
    /// its DefaultValue and is not an override, so Group(255) sets only the group's first channel.
    /// </summary>
    private static DmxTimelineSegment Segment(DmxModeDraft mode, double start, params int[] values) => new()
    {
        Start = start, Duration = 2,
        Values = new(mode.Channels.Select(c => new DmxTimelineValue { Offset = c.Offset, Name = c.Name, Function = c.Function, Value = c.Offset <= values.Length ? values[c.Offset - 1] : c.DefaultValue, IsOverride = c.Offset <= values.Length }))
    };

    private static DmxTimelineTrack Group(params int[] values)
    {
        var group = new DmxTimelineTrack { Id = Guid.NewGuid(), IsGroup = true, Name = "Group", ProfileName = "DMX Group", Mode = DmxGroupEvaluation.CreateMode() };
        group.Segments.Add(Segment(group.Mode, 0, values));
        return group;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Up to 200 polls 25 ms apart, about five seconds. The final assert fails the test if the
        // condition still does not hold.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    private sealed class FakeDiscovery(IReadOnlyList<DmxUsbDevice> devices) : IDmxUsbDiscovery
    {
        public Task<IReadOnlyList<DmxUsbDevice>> ScanAsync(CancellationToken cancellationToken) => Task.FromResult(devices);
        public IReadOnlyList<DmxUsbDevice> KnownDevices => devices;
    }

    private sealed class FakeTransport : IDmxFrameTransport
    {
        /// <summary>
        /// The list is locked because the manager sends from another thread. Frames returns a copy
        /// so callers can enumerate it while sends go on.
        /// </summary>
        private readonly List<byte[]> _frames = [];
        public bool Fail, Disposed;
        public int Count { get { lock (_frames) return _frames.Count; } }
        public List<byte[]> Frames() { lock (_frames) return [.. _frames]; }
        public void Open(string port) { }
        /// <summary>
        /// Each frame is cloned, so later writes to the sender's array cannot change what was
        /// recorded.
        /// </summary>
        public void Send(byte[] frame) { if (Fail) throw new IOException(); lock (_frames) _frames.Add((byte[])frame.Clone()); }
        public void Dispose() => Disposed = true;
    }

    /// <summary>A pseudo-terminal whose other end stands in for the USB DMX adapter's serial port.</summary>
    private sealed class PseudoTerminal : IDisposable
    {
        /// <summary>
        /// These are libc pseudo-terminal calls, so this test runs only where libc provides them.
        /// </summary>
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        private readonly FileStream _master;
        public string Path { get; }

        public PseudoTerminal()
        {
            var fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must succeed before the slave path that ptsname reports can be
            // opened by the writer.
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            Path = Marshal.PtrToStringAnsi(ptsname(fd))!;
            // The SafeFileHandle owns the descriptor and closes it with the stream. A buffer size
            // of 1 keeps FileStream from reading ahead.
            _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.Read, 1);
        }

        public byte[] ReadFrame()
        {
            var frame = new byte[513];
            // Blocks until a full 513 bytes arrive. Frames are read back in the order they were
            // written, so each read is one frame.
            _master.ReadExactly(frame);
            return frame;
        }

        public void Dispose() => _master.Dispose();
    }
}
