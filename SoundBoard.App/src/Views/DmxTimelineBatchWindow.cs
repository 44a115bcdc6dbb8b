using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>
/// Uploads the chosen library timelines to the chosen boards; a board that already holds a timeline's exact
/// bytes is skipped. The boards of a finished upload become the Wi-Fi playback targets of the DMX buttons.
/// </summary>
public sealed class DmxTimelineBatchWindow : EspCommandWindow
{
    private readonly IEspDmxDeviceService service;
    private readonly EspDmxTransport route;
    private readonly DmxLibraryService library;
    private readonly ListBox boards = new() { MinHeight = 120, Margin = new Thickness(0, 4, 0, 12) };
    private readonly ListBox timelines = new() { MinHeight = 160, Margin = new Thickness(0, 4, 0, 12) };
    private readonly ProgressBar progress = new() { Height = 8, Maximum = 100 };
    private readonly EspDmxDevice[] preselected;

    public DmxTimelineBatchWindow(IEspDmxDeviceService service, EspDmxDevice[] devices, EspDmxTransport route, DmxLibraryService library, bool allowWifiFirmwareUpdate)
    {
        this.service = service;
        this.route = route;
        this.library = library;
        preselected = devices;
        Title = DesktopText.Get("DMX_BatchTitle");
        Width = 640; Height = 640; MinWidth = 480; MinHeight = 480;
        bottom.Children.Insert(0, progress);
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { new TextBlock { Text = DesktopText.Get("DMX_BatchDeviceHelp"), TextWrapping = TextWrapping.Wrap }, boards,
                new TextBlock { Text = DesktopText.Get("DMX_BatchTimelines") }, timelines } },
        });
        Add("DMX_CoreRefresh", Scan);
        Add("DMX_BatchUpload", Upload);
        Loaded += async (_, _) => await Run(async () =>
        {
            foreach (var entry in library.List())
                timelines.Items.Add(new CheckBox { Content = entry.Timeline.Name, Tag = entry });
            await Scan();
        });
    }

    /// <summary>Lists the boards that keep timelines and answer on the chosen route; the given boards and the saved playback targets start checked.</summary>
    private async Task Scan()
    {
        var chosen = boards.Items.Cast<CheckBox>().Where(b => b.IsChecked == true).Select(b => ((EspDmxDevice)b.Tag).Id)
            .Concat(preselected.Select(d => d.Id)).Concat(new EspPlaybackTargets(library.Root).Load().Select(t => t.Id)).ToHashSet();
        var scan = await service.ScanAsync(lifetime.Token);
        boards.Items.Clear();
        foreach (var device in scan.Devices.Where(d => d.TimelineArchiveSupported && (route != EspDmxTransport.Wifi || d.NetworkReachable)))
            boards.Items.Add(new CheckBox { Content = $"{device.Number}  {device.Name}  ({device.Connection})", Tag = device, IsChecked = chosen.Contains(device.Id) });
        status.Text = DesktopText.Format("DMX_BatchTargets", boards.Items.Count);
    }

    private async Task Upload()
    {
        var devices = boards.Items.Cast<CheckBox>().Where(b => b.IsChecked == true).Select(b => (EspDmxDevice)b.Tag).ToArray();
        var entries = timelines.Items.Cast<CheckBox>().Where(b => b.IsChecked == true).Select(b => (DmxLibraryEntry)b.Tag).ToArray();
        if (devices.Length == 0 || entries.Length == 0) { status.Text = DesktopText.Get("DMX_SelectDevice"); return; }
        var payloads = await Task.Run(() => entries.Select(e => EspLibraryTimelineCompiler.Compile(e, lifetime.Token)).ToArray(), lifetime.Token);
        foreach (var device in devices)
        {
            var archive = await EspTimelineArchive.ReadAsync(service, device, route, lifetime.Token);
            var stored = archive.GetProperty("timelines").EnumerateArray().ToDictionary(t => t.GetProperty("id").GetString()!, t => t);
            var missing = payloads.Where(p => !stored.TryGetValue(p.Id, out var t) || t.GetProperty("sha256").GetString() != p.Sha256).ToArray();
            if (EspTimelineArchive.Streaming(archive) && EspTimelineArchive.RequiredBytes(archive, missing) > archive.GetProperty("free_bytes").GetInt64())
                throw new EspDmxCommandException("archive_full");
            foreach (var payload in missing)
            {
                status.Text = $"{device.Name}: {payload.DisplayName}";
                await EspTimelineTransfer.UploadAsync(service, device, payload, stored.TryGetValue(payload.Id, out var old) ? old.GetProperty("revision").GetInt32() : 0,
                    route, new Progress<int>(p => progress.Value = p), lifetime.Token);
            }
        }
        new EspPlaybackTargets(library.Root).Save(devices);
        status.Text = DesktopText.Get("DMX_CoreConfirmed");
    }
}
