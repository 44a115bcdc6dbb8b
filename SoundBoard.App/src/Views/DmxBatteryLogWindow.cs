/*
 * Shows a DMX device's battery log and lets the user refresh its status, start logging after a
 * Yes/No warning, stop it, or export it to a CSV file. Every button goes through Run, so only one
 * device command is in flight at a time. Each command goes over USB through the device service and
 * is cancelled when the window closes. Status replies set the current session, which later read
 * requests use to fetch the log in pages.
 */
using System; using System.Buffers.Binary; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using Microsoft.Win32; using SoundBoard.App.Services; using System.Windows;using System.Windows.Controls;using System.Windows.Navigation;

namespace SoundBoard.App.Views;

public sealed class DmxBatteryLogWindow : Window
{
    /// <summary>
    /// busy and the disabled actions panel keep operations from overlapping. lifetime is cancelled
    /// on close. session holds the identifier from the latest status reply.
    /// </summary>
    private readonly IEspDmxDeviceService service; private readonly EspDmxDevice device; private bool busy; private readonly CancellationTokenSource lifetime = new(); private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,16,0,16) }; private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal }; private string session = "";
    public DmxBatteryLogWindow(IEspDmxDeviceService service, EspDmxDevice device)
    {
        this.service = service; this.device = device; Title = DesktopText.Get("DMX_BatteryLog"); Width = 660; Height = 390; MinWidth = 560; MinHeight = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel root = new() { Margin = new Thickness(24) }; Content = root; root.Children.Add(new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = DesktopText.Get("DMX_BatteryHelp"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,0) });
        root.Children.Add(status); root.Children.Add(actions);
        Add("DMX_BatteryRefresh", async () => Show(await Command("battery_log_status")));
        // Declining the warning returns before any command is sent.
        Add("DMX_BatteryStart", async () => { if (MessageBox.Show(this, DesktopText.Get("DMX_BatteryConfirm"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return; Show(await Command("battery_log_start", new Dictionary<string, object?>{["confirm"]=true})); });
        Add("DMX_BatteryStop", async () => Show(await Command("battery_log_stop")));
        Add("DMX_BatteryExport", Export);
        // Status is queried on first display through Run, so it shares the same busy guard and
        // error display as the buttons.
        Loaded += async (_,_) => await Run(async () => Show(await Command("battery_log_status")));
        // Cancelling here aborts any pending command or file write. Run then swallows the
        // cancellation.
        Closed += (_,_) => lifetime.Cancel();
    }
    private void Add(string key, Func<Task> operation) { Button button = new() { Content = DesktopText.Get(key), Padding = new Thickness(10,6,10,6), Margin = new Thickness(0,0,8,0) }; button.Click += async (_,_) => await Run(operation); actions.Children.Add(button); }
    private async Task Run(Func<Task> operation)
    {
        // A click that arrives while another operation is running is ignored rather than queued.
        if (busy) return; busy = true; actions.IsEnabled = false;
        // An error is written to the status text only while the window is still open. A command
        // error shows its code, and any other error shows its type name.
        try { await operation(); } catch (OperationCanceledException) { }
        catch (Exception exception) { if (!lifetime.IsCancellationRequested) status.Text = DesktopText.Get("DMX_BatteryError") + "\n" + (exception is EspDmxCommandException failure ? failure.Code : exception.GetType().Name); }
        finally { busy = false; actions.IsEnabled = true; }
    }
    private Task<JsonElement> Command(string command, Dictionary<string, object?>? fields = null) =>
        service.TimelineCommandAsync(device, command, fields, lifetime.Token, EspDmxTransport.Usb);
    private void Show(JsonElement reply)
    {
        // A missing session string becomes empty. Export sends this value back with each read.
        session = reply.GetProperty("session").GetString() ?? "";
        status.Text = DesktopText.Format("DMX_BatteryState", DesktopText.Get(reply.GetProperty("active").GetBoolean() ? "DMX_BatteryActive" : "DMX_BatteryStopped"), reply.GetProperty("count").GetInt32(), reply.GetProperty("capacity").GetInt32());
        string failure = reply.GetProperty("log_error").GetString() ?? ""; if (!string.IsNullOrEmpty(failure)) status.Text += "\n" + DesktopText.Get("DMX_BatteryError") + " " + failure;
    }
    private async Task Export()
    {
        // The row count is read from a fresh status. With zero rows, no save dialog is shown.
        JsonElement state = await Command("battery_log_status"); Show(state); int count = state.GetProperty("count").GetInt32(); if (count == 0) return;
        SaveFileDialog dialog = new() { Filter = "CSV (*.csv)|*.csv", FileName = $"DMX-Battery-{device.Id}-{DateTime.Now:yyyyMMdd-HHmmss}.csv" }; if (dialog.ShowDialog(this) != true) return;
        StringBuilder csv = new("device_id;session;sequence;boot_id;uptime_ms;millivolts;estimated_percent;rssi_dbm;wifi_connected;timeline_playing;display_on;usb_host_connected;strip_green_on;event;reset_reason\n");
        int offset = 0;
        while (offset < count)
        {
            JsonElement reply = await Command("battery_log_read", new Dictionary<string, object?> { ["session"] = session, ["offset"] = offset });
            // A page may hold any number of rows. Take keeps only rows up to the count from the
            // status, so rows logged after the status call are left out. An empty page stops the
            // export with an error instead of looping forever.
            JsonElement[] rows = reply.GetProperty("rows").EnumerateArray().Take(count - offset).ToArray();
            if (rows.Length == 0) throw new IOException("Incomplete log");
            foreach (JsonElement row in rows)
            {
                long[] value = row.EnumerateArray().Select(item => item.GetInt64()).ToArray();
                // Each row must hold exactly eight integers, and its first value must be the
                // 1-based sequence number at the current position. For example, the row at offset
                // 4 must carry sequence 5.
                if (value.Length != 8 || value[0] != offset + 1) throw new IOException("Invalid sequence");
                // Bits from 8 upward select the event kind, and the five lowest bits are on/off
                // flags. For example, flags 773 (0x305) gives kind 3, "reboot", with
                // wifi_connected 1, timeline_playing 0 and display_on 1.
                long flags = value[6]; string kind = (flags >> 8) switch { 1 => "start", 2 => "stop", 3 => "reboot", 4 => "low_battery", 5 => "sensor_fault", 6 => "usb_disconnected", 7 => "usb_connected", 8 => "low_zone", _ => "sample" };
                csv.AppendLine(FormattableString.Invariant($"{device.Id};{session};{value[0]};{value[1]};{value[2]};{value[3]};{value[4]};{value[5]};{flags & 1};{(flags >> 1) & 1};{(flags >> 2) & 1};{(flags >> 3) & 1};{(flags >> 4) & 1};{kind};{value[7]}"));
                offset++;
            }
            status.Text = DesktopText.Format("DMX_BatteryProgress", offset, count);
        }
        // The file is written only after every row has been read and checked. The encoding writes
        // a UTF-8 byte order mark first.
        await File.WriteAllTextAsync(dialog.FileName, csv.ToString(), new UTF8Encoding(true), lifetime.Token);
        status.Text = DesktopText.Get("DMX_BatteryExported");
    }
}
