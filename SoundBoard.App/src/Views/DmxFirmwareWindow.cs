using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>
/// Checks the firmware catalogue for the board's hardware and downloads a chosen release, with every file's size
/// and SHA-256 and the partition table verified, into a folder for flashing.
/// </summary>
public sealed class DmxFirmwareWindow : EspCommandWindow
{
    private readonly EspDmxDevice? device;
    private readonly EspFirmwareUpdates updates = new();
    private readonly ListBox releases = new() { MinHeight = 120, Margin = new Thickness(0, 12, 0, 0), DisplayMemberPath = nameof(EspFirmwareRelease.Version) };
    private EspFirmwareCatalog? catalog;

    public DmxFirmwareWindow(EspDmxDevice? device, EspFirmwareCatalog? catalog = null)
    {
        this.device = device;
        this.catalog = catalog;
        Title = DesktopText.Get("DMX_Flash");
        Width = 520; Height = 440; MinWidth = 400; MinHeight = 320;
        var info = new TextBlock
        {
            Text = device is null ? "—" : $"{device.Name}\n{device.FirmwareVersionDisplay}\n{EspFirmwareUpdates.HardwareFor(device) ?? "—"}",
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(info, Dock.Top);
        root.Children.Add(info);
        root.Children.Add(releases);
        Add("DMX_CoreRefresh", Check);
        Add("DMX_FirmwareDownload", Download);
        Loaded += async (_, _) => await Run(catalog is null ? Check : Offer);
    }

    private async Task Check()
    {
        catalog = await updates.CheckAsync(lifetime.Token);
        await Offer();
    }

    /// <summary>The two newest releases for the board's hardware; without a known hardware, the current releases.</summary>
    private Task Offer()
    {
        var hardware = EspFirmwareUpdates.HardwareFor(device);
        releases.ItemsSource = hardware is null ? catalog!.Releases : EspFirmwareUpdates.Available(catalog!, hardware);
        releases.SelectedIndex = 0;
        status.Text = releases.SelectedItem is EspFirmwareRelease newest && device is not null && EspFirmwareUpdates.IsNewer(newest, device.Firmware)
            ? DesktopText.Format("DMX_FirmwareUpdate", newest.Version) : "";
        return Task.CompletedTask;
    }

    private async Task Download()
    {
        if (releases.SelectedItem is not EspFirmwareRelease release) return;
        status.Text = DesktopText.Format("DMX_FirmwareDownloaded", release.Version, await updates.DownloadAsync(release, lifetime.Token));
    }
}
