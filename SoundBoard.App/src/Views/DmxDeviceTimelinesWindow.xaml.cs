/*
 * Lists the timelines stored on an ESP DMX device and drives its player from a WPF window built
 * entirely in code. On load the archive is read once, and then a two-second timer polls player
 * status. Each button either refreshes or sends one timeline command, after which the archive is
 * read again. A shared busy flag keeps Refresh and Run from overlapping, and Busy(true) cancels
 * any poll still waiting for a reply. The reachability, player state and active id from the last
 * status reply decide which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views
{
    public sealed class DmxDeviceTimelinesWindow : Window
    {
        private readonly IEspDmxDeviceService service;
        private readonly DmxLibraryService library;
        private readonly EspDmxDevice device;
        /// <summary>
        /// Cancelled on Closed; it is the default token for every device call and the parent of
        /// each poll's linked source.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Started only after the first archive refresh finishes, so the first poll never overlaps
        /// the initial load.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// The item order sets the index that Route maps: 0 automatic, 1 USB, 2 Wi-Fi; the
        /// constructor casts the incoming transport to an index in this same order.
        /// </summary>
        private readonly ComboBox transport = new() { MinWidth = 180, SelectedIndex = 0 };
        private readonly DataGrid rows = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, MinHeight = 150 };
        private readonly TextBlock player = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
        private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock capacity = new() { Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBlock transferState = new() { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Holds every button made by Add; UpdateButtons walks them by their Tag.
        /// </summary>
        private readonly List<Button> actions = new();
        private bool busy, closed, reachable;
        /// <summary>
        /// Non-null only while a poll awaits its reply, so it marks a poll in progress and lets
        /// Busy(true) cancel that poll.
        /// </summary>
        private CancellationTokenSource? pollCancellation;
        /// <summary>
        /// Taken from each status reply; while true, success paths skip the Online text so the
        /// storage error stays visible.
        /// </summary>
        private bool storageFault;
        /// <summary>
        /// Taken from the last status reply; an empty activeId means no timeline is loaded in the
        /// player.
        /// </summary>
        private string playerState = "", activeId = "";

        /// <summary>
        /// Prefixes the key, so T("Title") looks up "DMX_CoreTitle".
        /// </summary>
        private static string T(string key) => DesktopText.Get("DMX_Core" + key);

        /// <summary>
        /// Read at call time, so a change in the combo box applies to the next device call.
        /// </summary>
        private EspDmxTransport Route => transport.SelectedIndex switch
        {
            1 => EspDmxTransport.Usb,
            2 => EspDmxTransport.Wifi,
            _ => EspDmxTransport.Automatic
        };

        public DmxDeviceTimelinesWindow(IEspDmxDeviceService service, EspDmxDevice device, EspDmxTransport route, DmxLibraryService? library = null)
        {
            this.library = library ?? new DmxLibraryService(null);
            this.service = service;
            this.device = device;
            Title = T("Title") + " — " + device.Name;
            Width = 920; Height = 700; MinWidth = 750; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BrushSurface");
            SetResourceReference(ForegroundProperty, "BrushText");

            var root = new DockPanel { Margin = new Thickness(20) };
            Content = root;

            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            header.Children.Add(new TextBlock { Text = T("Help"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            var routePanel = new StackPanel { Orientation = Orientation.Horizontal };
            routePanel.Children.Add(new TextBlock { Text = T("Connection"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            transport.Items.Add(DesktopText.Get("DMX_TransportAuto"));
            transport.Items.Add("USB");
            transport.Items.Add("Wi-Fi");
            // Set before the SelectionChanged handler is attached further down, so construction
            // does not trigger a refresh.
            transport.SelectedIndex = (int)route;
            routePanel.Children.Add(transport);
            header.Children.Add(routePanel);
            var commands = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            header.Children.Add(commands);
            Add(commands, "Refresh", async () => await Refresh(true));
            // The row's revision is sent with its id; a revision_conflict reply is turned into the
            // Conflict text by Error.
            Add(commands, "Delete", async () => { if (rows.SelectedItem is EspTimelineEntry entry) await Run("timeline_delete", new Dictionary<string, object?> { ["timeline_id"] = entry.Id, ["revision"] = entry.Revision }); });
            header.Children.Add(capacity);

            var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            bottom.Children.Add(player); bottom.Children.Add(transferState);
            var playback = new WrapPanel(); bottom.Children.Add(playback);
            Add(playback, "Select", async () => { if (rows.SelectedItem is EspTimelineEntry entry) await Run("player_select", new Dictionary<string, object?> { ["timeline_id"] = entry.Id, ["revision"] = entry.Revision }); });
            Add(playback, "Play", async () => await Run("player_play"));
            Add(playback, "Pause", async () => await Run("player_pause"));
            Add(playback, "Stop", async () => await Run("player_stop"));
            Add(playback, "Clear", async () => await Run("player_clear"));
            bottom.Children.Add(status);

            var cellStyle = new Style(typeof(TextBlock));
            cellStyle.Setters.Add(new Setter(MarginProperty, new Thickness(10, 0, 10, 0)));
            cellStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            var headerStyle = new Style(typeof(DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(10)));
            headerStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            rows.ColumnHeaderStyle = headerStyle; rows.MinRowHeight = 36; rows.HeadersVisibility = DataGridHeadersVisibility.Column; rows.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            // The header is looked up through T, while the cells bind to DisplayName rather than
            // Id.
            Column("Id", "DisplayName", 330);
            Column("Revision", "Revision", 100);
            Column("Bytes", "Bytes", 100);
            Column("Duration", "DurationMs", 120);
            rows.Columns.Add(new DataGridCheckBoxColumn { Header = "Loop", Width = 70, Binding = new System.Windows.Data.Binding("Loop"), IsReadOnly = true });
            rows.SetResourceReference(BackgroundProperty, "BrushSurface"); rows.SetResourceReference(ForegroundProperty, "BrushText");
            rows.SetResourceReference(DataGrid.RowBackgroundProperty, "BrushSurface"); rows.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "BrushSurfaceLight");
            root.Children.Add(rows);
            Loaded += async (_, _) => { await Refresh(true); if (!closed) timer.Start(); };
            // Ticks can fire while a call is pending; Poll itself drops re-entrant or busy ticks.
            timer.Tick += async (_, _) => await Poll();
            rows.SelectionChanged += (_, _) => UpdateButtons();
            // Busy disables the combo box, so this fires only between commands; the archive is
            // re-read over the new route.
            transport.SelectionChanged += async (_, _) => { if (!busy) await Refresh(true); };
            // closed is checked after each await, so replies that arrive late do not touch the UI.
            Closed += (_, _) => { closed = true; timer.Stop(); lifetime.Cancel(); };

            void Column(string name, string binding, double width)
                => rows.Columns.Add(new DataGridTextColumn { Header = T(name), Binding = new System.Windows.Data.Binding(binding), Width = width, ElementStyle = cellStyle });
        }

        /// <summary>
        /// Tag keeps the untranslated label, which is the key UpdateButtons matches on; clicks are
        /// ignored while busy.
        /// </summary>
        private void Add(Panel panel, string label, Func<Task> action)
        {
            var button = new Button { Content = T(label), Tag = label, Margin = new Thickness(0, 4, 8, 4), Style = TryFindResource("DefaultButton") as Style };
            button.Click += async (_, _) => { if (!busy) await action(); };
            actions.Add(button); panel.Children.Add(button);
        }

        /// <summary>
        /// Example: reachable, state "paused", activeId "abc": Play, Stop and Clear are enabled and
        /// Pause is not; Delete is enabled only when the selected row's id is not "abc". An unknown
        /// tag falls to true.
        /// </summary>
        private void UpdateButtons()
        {
            foreach(var button in actions) button.IsEnabled = !busy && ((string)button.Tag == "Refresh" || reachable && (string)button.Tag switch
            {
                "Select" => rows.SelectedItem != null && playerState != "playing",
                "Delete" => rows.SelectedItem is EspTimelineEntry selected && selected.Id != activeId,
                "Play" => activeId.Length > 0 && playerState != "playing",
                "Pause" => playerState == "playing",
                "Stop" => activeId.Length > 0,
                "Clear" => activeId.Length > 0 && playerState != "playing",
                _ => true
            });
        }
        /// <summary>
        /// The poll is cancelled first so its late reply is discarded. The grid and route are
        /// locked so the selection and transport cannot change during a command.
        /// </summary>
        private void Busy(bool value) { if (value) pollCancellation?.Cancel(); busy = value; UpdateButtons(); transport.IsEnabled = rows.IsEnabled = !value; }
        /// <summary>
        /// Falls back to the window lifetime token and the route currently selected.
        /// </summary>
        private Task<JsonElement> Call(string cmd, Dictionary<string, object?>? fields = null, CancellationToken? token = null, EspDmxTransport? route = null)
            => service.TimelineCommandAsync(device, cmd, fields, token ?? lifetime.Token, route ?? Route);
        /// <summary>
        /// Any reply that reaches here marks the device reachable; a missing property throws from
        /// GetProperty and goes to the caller's catch.
        /// </summary>
        private void ShowPlayer(JsonElement r)
        {
            reachable = true;
            playerState = r.GetProperty("player_state").GetString() ?? "";
            activeId = r.GetProperty("timeline_id").GetString() ?? "";
            // Milliseconds become seconds, e.g. a position_ms of 1500 is shown as 1.5.
            player.Text = DesktopText.Format("DMX_CorePlayer", T("State_" + playerState), activeId.Length == 0 ? "—" : activeId, r.GetProperty("timeline_revision").GetInt32(), r.GetProperty("position_ms").GetInt64() / 1000.0, r.GetProperty("duration_ms").GetInt64() / 1000.0);
            // Transfer progress shows only while upload_state is "receiving"; otherwise the text
            // is cleared.
            transferState.Text = r.GetProperty("upload_state").GetString() == "receiving" ? DesktopText.Format("DMX_CoreReceiving", r.GetProperty("received_bytes").GetInt32(), r.GetProperty("expected_bytes").GetInt32()) : "";
            var fault = r.GetProperty("storage_error").GetString();
            storageFault = !string.IsNullOrEmpty(fault);
            if (storageFault) status.Text = T("StorageError");
        }
        /// <summary>
        /// The archive reply also carries the player fields, so one read updates the list, the
        /// capacity and the player line.
        /// </summary>
        private async Task ReadArchive(EspDmxTransport? route = null)
        {
            var r = await EspTimelineArchive.ReadAsync(service, device, route ?? Route, lifetime.Token);
            var selected = (rows.SelectedItem as EspTimelineEntry)?.Id;
            var names = new Dictionary<string, string>();
            // Local names are keyed by Guid in "N" form (32 hex digits, no hyphens). Any failure,
            // including duplicate ids in ToDictionary, leaves the map empty, and rows get empty
            // names.
            try { names = library.List().ToDictionary(e => e.Id.ToString("N"), e => e.Timeline.Name); } catch { }
            var entries = r.GetProperty("timelines").EnumerateArray().Select(e => new EspTimelineEntry(e.GetProperty("id").GetString()!, e.GetProperty("revision").GetInt32(), e.GetProperty("bytes").GetInt32(), e.GetProperty("duration_ms").GetInt32(), e.GetProperty("loop").GetBoolean(), e.GetProperty("sha256").GetString()!) { Name = names.GetValueOrDefault(e.GetProperty("id").GetString()!, "") }).ToArray();
            // The earlier selection is restored by id when it still exists; otherwise the first
            // row, or none if the list is empty.
            rows.ItemsSource = entries; rows.SelectedItem = entries.FirstOrDefault(e => e.Id == selected) ?? entries.FirstOrDefault();
            // Streaming archives report sizes in MiB, e.g. 3145728 bytes becomes 3.0. Others
            // report slot capacity with raw byte counts.
            capacity.Text = EspTimelineArchive.Streaming(r)
                ? DesktopText.Format("DMX_CoreStorage", entries.Length, r.GetProperty("used_bytes").GetInt64()/1048576.0, r.GetProperty("capacity_bytes").GetInt64()/1048576.0, r.GetProperty("free_bytes").GetInt64()/1048576.0)
                : DesktopText.Format("DMX_CoreCapacity", entries.Length, r.GetProperty("capacity_slots").GetInt32(), r.GetProperty("used_bytes").GetInt32(), r.GetProperty("capacity_bytes").GetInt32());
            ShowPlayer(r);
        }

        /// <summary>
        /// The linked source lets Busy cancel this poll alone without cancelling the window
        /// lifetime.
        /// </summary>
        private async Task Poll()
        {
            if (busy || closed || pollCancellation != null) return;
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                pollCancellation = cancellation;
                // The route is captured before the await so the request uses one route throughout.
                var route = Route;
                try
                {
                    var r = await Call("player_status", token: cancellation.Token, route: route);
                    // A reply that arrives after closing, or after a command has started, is
                    // dropped.
                    if (closed || cancellation.IsCancellationRequested) return;
                    // Online is written only on the change from unreachable, so routine polls
                    // leave texts such as Confirmed in place.
                    var recovering = !reachable;
                    ShowPlayer(r);
                    if (recovering && !storageFault) status.Text = T("Online");
                }
                catch (OperationCanceledException) { return; }
                catch
                {
                    // Failures are reported only if the poll was not cancelled by a command or by
                    // closing.
                    if (!closed && !cancellation.IsCancellationRequested)
                    {
                        reachable = false;
                        player.Text = T("Unknown");
                        status.Text = T("Unreachable");
                    }
                }
            }
            finally
            {
                // Clearing the field lets the next tick poll; the using source is disposed after
                // this block.
                pollCancellation = null;
                if (!closed) UpdateButtons();
            }
        }

        /// <summary>
        /// archive true re-reads the whole list; false fetches only player status. Every caller in
        /// this window passes true.
        /// </summary>
        private async Task Refresh(bool archive)
        {
            if (busy || closed) return; Busy(true);
            try
            {
                var recovering = !reachable;
                if (archive) await ReadArchive(); else ShowPlayer(await Call("player_status"));
                // Online is shown after an archive read or on recovery, unless the reply reported
                // a storage fault.
                if ((archive || recovering) && !storageFault) status.Text = T("Online");
            }
            catch (OperationCanceledException) { }
            catch { reachable = false; if (!closed) { player.Text = T("Unknown"); status.Text = T("Unreachable"); } }
            finally { if (!closed) Busy(false); }
        }

        private async Task Run(string command, Dictionary<string, object?>? fields = null)
        {
            if (busy) return; Busy(true);
            // The archive is re-read after the command so the list and capacity show its effect.
            // Confirmed is shown only when both steps succeed; a failure in either shows Error's
            // text.
            try { ShowPlayer(await Call(command, fields)); await ReadArchive(); status.Text = T("Confirmed"); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed) status.Text = Error(ex); } finally { if (!closed) Busy(false); }
        }

        /// <summary>
        /// Maps device error codes to text keys, e.g. "storage_full" becomes T("Full"), the
        /// "DMX_CoreFull" entry. Unknown codes and other exceptions give "Failed".
        /// </summary>
        internal static string Error(Exception e) => e is EspDmxCommandException command ? T(command.Code switch
        {
            "revision_conflict" => "Conflict",
            "archive_full" or "storage_full" => "Full",
            "timeline_in_use" or "stop_before_select" => "InUse",
            "upload_busy" => "UploadBusy",
            "checksum_mismatch" => "Checksum",
            "storage_write_failed" => "StorageError",
            _ => "Failed"
        }) : T("Failed");
    }
}
