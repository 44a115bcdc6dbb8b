/*
 * Lets a user drive each channel of one fixture mode with a slider and send the values to a USB
 * DMX adapter. The constructor builds one row per channel, and each slider is bound one-way to a
 * shared list of timeline values. A slider change reaches the output only while a connection token
 * exists. Connect checks consent, start address and device, rescans for the device, then awaits
 * the output run until it is cancelled or fails, and its finally block resets the controls.
 * Closing is held back while connected until the user confirms. A separate static helper asks
 * before keeping DMX alive, at most once per session if the user opts out.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using SoundBoard.App.Views.Controls;

namespace SoundBoard.App.Views;

public partial class DmxFixtureTestWindow : Window
{
    private readonly DmxDeviceSettingsViewModel _devices = new(new(), new DmxUsbDiscovery());
    private readonly DmxModeDraft _mode;
    private readonly DmxTestOutput _output = new(null);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<Slider> _sliders = [];
    private CancellationTokenSource? _connection;
    private Task? _running;
    private int _address;
    private bool _closing;
    private bool _confirmingClose;

    public DmxFixtureTestWindow(string profile, DmxModeDraft mode)
    {
        _mode = mode.Copy(); InitializeComponent(); DataContext = _devices;
        Heading.Text = profile + " / " + mode.Name;
        DesktopText.Set(ChannelHeading, nameof(TextBlock.Text), DesktopText.Format("UI_0_channels_ff6bb47f", _mode.Channels.Count));
        var values = _mode.Channels.Select(c => new DmxTimelineValue { Offset = c.Offset, Function = c.Function, Name = c.Name }).ToList();
        ChannelControls.Children.Add(new DmxSmartControls { Mode = _mode, Values = values });
        foreach (var channel in _mode.Channels)
        {
            var row = new Border { CornerRadius = new(5), Padding = new(12), Margin = new(0, 0, 0, 8) };
            row.SetResourceReference(Border.BackgroundProperty, "BrushSurfaceLight");
            var grid = new Grid(); row.Child = grid;
            grid.ColumnDefinitions.Add(new() { Width = new(190) }); grid.ColumnDefinitions.Add(new() { Width = new(32) }); grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new() { Width = new(52) });
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0) };
            labels.Children.Add(DesktopText.Live(new TextBlock { Text = channel.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }));
            var offset = new TextBlock { Text = $"CH {channel.Offset:00}", FontSize = 11, Margin = new(0, 3, 0, 0) }; offset.SetResourceReference(TextBlock.ForegroundProperty, "BrushSubtext"); labels.Children.Add(offset);
            grid.Children.Add(labels);
            var value = new TextBlock { Text = "0", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeights.SemiBold };
            var valueBox = new Border { Child = value, CornerRadius = new(4), Padding = new(5), Margin = new(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            valueBox.SetResourceReference(Border.BackgroundProperty, "BrushSurface");
            Grid.SetColumn(valueBox, 3); grid.Children.Add(valueBox);
            var slider = new Slider { Minimum = 0, Maximum = 255, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(slider, channel.Name);
            Grid.SetColumn(slider, 2);
            // Values were built in the same order as Channels, so index Offset - 1 finds a
            // channel's own value only when offsets run 1, 2, 3 in that order; an offset of 0 or
            // above the channel count throws here.
            slider.SetBinding(Slider.ValueProperty, new System.Windows.Data.Binding(nameof(DmxTimelineValue.Value)) { Source = values[channel.Offset - 1], Mode = System.Windows.Data.BindingMode.OneWay });
            // Channels with these functions start with the slider disabled behind a checkbox.
            // Unchecking sets the slider to 0 before disabling it, so the channel does not keep a
            // nonzero value.
            if (channel.Function is "Strobe" or "Unassigned" or "Program" or "Custom")
            {
                var enabled = new CheckBox { ToolTip = DesktopText.Get("UI_Enable_potentially_flashing_unverified_channel_f0ff5b39"), Margin = new(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                enabled = DesktopText.Live(enabled);
                Grid.SetColumn(enabled, 1); grid.Children.Add(enabled); slider.IsEnabled = false;
                enabled.Checked += delegate { slider.IsEnabled = true; };
                enabled.Unchecked += delegate { slider.SetCurrentValue(Slider.ValueProperty, 0d); slider.IsEnabled = false; };
            }
            // The DMX slot is the start address plus the offset minus one: start 10 and offset 3
            // give slot 12. Before connecting, or after the connection ends, moving a slider only
            // updates the number shown.
            slider.ValueChanged += delegate { value.Text = ((int)slider.Value).ToString(); if (_connection is not null) _output.SetChannel(_address + channel.Offset - 1, (int)slider.Value); };
            grid.Children.Add(slider); ChannelControls.Children.Add(row); _sliders.Add(slider);
        }
        // The load-time refresh uses the window lifetime token, which is cancelled when the window
        // closes.
        Loaded += async delegate { await _devices.RefreshAsync(_lifetime.Token); };
        Closing += OnClosing;
        Closed += delegate { _lifetime.Cancel(); _lifetime.Dispose(); };
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await _devices.RefreshAsync(_lifetime.Token);
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while a connection is already running.
        if (_connection is not null) return;
        if (Consent.IsChecked != true) { DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Get("UI_Confirm_adapter_compatibility_and_the_342ce08d")); return; }
        // The whole fixture must fit in 512 slots. A 16-channel mode at address 500 ends at 515
        // and is rejected. TryParse still writes _address, but nothing reads it until a connection
        // exists.
        if (!int.TryParse(Address.Text, out _address) || _address < 1 || _address + _mode.Channels.Count - 1 > 512) { DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Get("UI_The_complete_fixture_must_fit_610c28a0")); return; }
        var selected = _devices.SelectedDevice; if (selected is null || !selected.IsPresent) { DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Get("UI_Select_an_available_USB_serial_16bd3028")); return; }
        Configuration.IsEnabled = ConnectButton.IsEnabled = false; DisconnectButton.IsEnabled = true; DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Get("UI_Connecting_5f04ae9e")); _connection = new();
        try
        {
            // The scan uses the connection token, so Disconnect can also cancel it. Matching by Id
            // catches a device that was unplugged after it was selected.
            var found = await new DmxUsbDiscovery().ScanAsync(_connection.Token);
            var device = found.FirstOrDefault(d => d.Id == selected.Id) ?? throw new InvalidOperationException(DesktopText.Get("UI_Selected_device_disconnected_0fe1045c"));
            // The callback goes through Dispatcher.Invoke so it can enable the channel controls
            // and set the status from whichever thread RunAsync calls it on.
            _running = _output.RunAsync(device.Port, () => Dispatcher.Invoke(delegate { ChannelControls.IsEnabled = true; DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Concat(DesktopText.Get("UI_Connected_on_89bae05b"), device.Port)); }), _connection.Token);
            await _running;
            // The final message depends on the shared connection manager's state flag.
            DesktopText.Set(Status, nameof(TextBlock.Text), DmxConnectionManager.Shared.State.Item1 ? DesktopText.Get("UI_Test_stopped_Zero_values_sent_cd14fd18") : DesktopText.Get("UI_Disconnected_Zero_values_sent_before_e4759b61"));
        }
        catch (OperationCanceledException) { DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Get("UI_Connection_cancelled_5770a111")); }
        catch (Exception exception) { DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Concat(DesktopText.Concat(DesktopText.Get("UI_DMX_test_failed_c4c400ed"), exception.Message), DesktopText.Get("UI_Check_the_fixture_blackout_cannot_48f417e7"))); }
        finally
        {
            // Sliders are zeroed while _connection is still set, so each slider's ValueChanged
            // handler also sends 0 to the output.
            ChannelControls.IsEnabled = false; foreach (var slider in _sliders) slider.SetCurrentValue(Slider.ValueProperty, 0d);
            // If a confirmed close was waiting, calling Close again runs OnClosing, which now
            // finds no connection and lets the window close.
            _connection.Dispose(); _connection = null; _running = null; Configuration.IsEnabled = ConnectButton.IsEnabled = true; DisconnectButton.IsEnabled = false; if (_closing) Close();
        }
    }
    /// <summary>
    /// Cancelling makes the awaited run end, so Connect_Click goes on to its catch and finally
    /// blocks.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e) { _connection?.Cancel(); ChannelControls.IsEnabled = false; }
    /// <summary>
    /// Zeroing the sliders first means that, while connected, each handler sends 0 before the
    /// output blackout.
    /// </summary>
    private void Blackout_Click(object sender, RoutedEventArgs e) { foreach (var slider in _sliders) slider.SetCurrentValue(Slider.ValueProperty, 0d); _output.Blackout(); }
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // With no connection the window closes without asking.
        if (_connection is null) return;
        e.Cancel = true;
        // Stops a second dialog while one is open or while a confirmed disconnect is already under
        // way.
        if (_closing || _confirmingClose) return;
        var dialog = new AppDialog(DesktopText.Get("UI_Closing_this_window_will_stop_f60417c1"), DesktopText.Get("UI_Disconnect_fixture_c96d63dd"), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel, [new(DesktopText.Get("UI_Keep_testing_7f43be7f"), MessageBoxResult.Cancel, IsDefault: true, IsCancel: true), new(DesktopText.Get("UI_Disconnect_and_close_068a7c14"), MessageBoxResult.OK, IsDanger: true)]) { Owner = this };
        _confirmingClose = true;
        try { dialog.ShowDialog(); }
        finally { _confirmingClose = false; }
        if (dialog.Result != MessageBoxResult.OK) return;
        // The connection may have ended while the dialog was open. In that case nothing is left to
        // cancel, so the close goes ahead at once.
        if (_connection is null) { e.Cancel = false; return; }
        // The close stays cancelled here. The finally block in Connect_Click calls Close again
        // once the run has stopped.
        _closing = true; _connection.Cancel(); ChannelControls.IsEnabled = false; DesktopText.Set(Status, nameof(TextBlock.Text), DesktopText.Get("UI_Disconnecting_cb5a85ca"));
    }
}

internal static class DmxKeepAliveConfirmation
{
    /// <summary>
    /// Static, so once the user opts out, every window in the process skips the dialog.
    /// </summary>
    private static bool _skipForSession;
    public static bool Confirm(Window owner)
    {
        if (_skipForSession) return true;
        var dialog = new AppDialog(DesktopText.Get("UI_Enable_continuous_DMX_on_the_7a3cb454"), DesktopText.Get("UI_Keep_DMX_connection_active_c8769132"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, null) { Owner = owner };
        dialog.ShowSessionOption(); if (dialog.ShowDialog() != true) return false;
        // The opt-out is stored only after the user confirms, so declining never turns the prompt
        // off.
        _skipForSession = dialog.SessionOptionChecked; return true;
    }
}
