/*
 * Lists the ESP DMX devices that are currently reachable, refreshing once a second from a snapshot
 * of the shared network monitor. It closes itself when the snapshot is not safe. The list is
 * updated in place rather than rebuilt, so the user's selection survives refreshes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class EspNetworkWindow : Window
{
    private readonly ObservableCollection<EspDmxDevice> rows = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    public EspNetworkWindow()
    {
        InitializeComponent();
        Devices.ItemsSource = rows;
        // The timer starts only if the window is visible after its first refresh. That refresh may
        // already have closed it.
        Loaded += (_, _) => { Refresh(); if (IsVisible) timer.Start(); };
        timer.Tick += (_, _) => Refresh();
        Closed += (_, _) => timer.Stop();
    }
    private void Refresh()
    {
        var (safe, scanning, scan) = EspNetworkMonitor.Shared.Snapshot();
        if (!safe) { Close(); return; }
        var devices = scan.Devices.Where(d => d.IsReachable && d.NetworkReachable)
            .OrderBy(d => d.Number).ThenBy(d => d.Name).ToArray();
        var selected = (Devices.SelectedItem as EspDmxDevice)?.Id;
        // Rows are removed backwards so that removals do not shift indices still to be visited.
        for (int i = rows.Count - 1; i >= 0; i--)
            if (!devices.Any(d => d.Id == rows[i].Id)) rows.RemoveAt(i);
        foreach (var device in devices)
        {
            int index = rows.ToList().FindIndex(d => d.Id == device.Id);
            // A row is replaced only when it compares unequal to the new entry, which avoids
            // needless list notifications.
            if (index < 0) rows.Add(device); else if (rows[index] != device) rows[index] = device;
        }
        // The selection is restored by Id because the row object may have been replaced.
        if (selected is not null) Devices.SelectedItem = rows.FirstOrDefault(d => d.Id == selected);
        Status.Text = scanning ? DesktopText.Get("DMX_NetworkListStarting") :
            scan.NetworkFailed ? DesktopText.Get("DMX_NetworkWindowFailed") :
            rows.Count == 0 ? DesktopText.Get("DMX_NetworkWindowEmpty") : "";
    }
}
