/*
 * Lists the reachable ESP-DMX boards by polling the shared monitor's snapshot every second. It
 * updates the bound collection in place, so the list and its selection survive each refresh. The
 * window closes itself once the monitor no longer requests scanning.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>Live list of all reachable ESP-DMX boards on the network.</summary>
public partial class EspNetworkWindow : Window
{
    private readonly ObservableCollection<EspDmxDevice> rows = [];
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Refresh can touch controls directly.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public EspNetworkWindow()
    {
        InitializeComponent();
        Devices.ItemsSource = rows;
        // The first refresh runs right away instead of a second later. The timer starts only if
        // Refresh did not already close the window.
        Loaded += (_, _) => { Refresh(); if (IsVisible) timer.Start(); };
        timer.Tick += (_, _) => Refresh();
        Closed += (_, _) => timer.Stop();
    }

    private void Refresh()
    {
        var (stillRequested, isStarting, scan) = EspNetworkMonitor.Shared.Snapshot();
        if (!stillRequested)
        {
            Close();
            return;
        }
        var ordered = scan.Devices.Where(d => d.IsReachable && d.NetworkReachable).OrderBy(d => d.Number).ThenBy(d => d.Name).ToArray();
        var selected = (Devices.SelectedItem as EspDmxDevice)?.Id;
        // Walking backwards keeps the remaining indices valid while rows that left the scan are
        // removed.
        for (var i = rows.Count - 1; i >= 0; i--)
            if (!ordered.Any(d => d.Id == rows[i].Id)) rows.RemoveAt(i);
        foreach (var device in ordered)
        {
            // Rows already shown are replaced at their current position, and new devices are
            // appended.
            var index = rows.ToList().FindIndex(d => d.Id == device.Id);
            if (index < 0) rows.Add(device);
            else if (rows[index] != device) rows[index] = device;   // EspDmxDevice is a record: equal = unchanged
        }
        // Selection is restored by id because a replaced row is a new instance.
        if (selected is not null) Devices.SelectedItem = rows.FirstOrDefault(d => d.Id == selected);
        // A starting monitor takes priority over a failed scan, and the empty message shows only
        // when neither applies.
        Status.Text = isStarting ? DesktopText.Get("DMX_NetworkListStarting")
            : scan.NetworkFailed ? DesktopText.Get("DMX_NetworkWindowFailed")
            : rows.Count == 0 ? DesktopText.Get("DMX_NetworkWindowEmpty") : "";
    }
}
