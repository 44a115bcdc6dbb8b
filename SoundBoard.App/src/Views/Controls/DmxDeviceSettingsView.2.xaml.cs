/*
 * Keeps a device-settings view model running only while this control is loaded, visible and bound
 * to a MainWindowViewModel. Loading, visibility changes and each three-second tick all refresh it.
 * UpdateActivity builds the view model for the current owner and opens a cancellation lifetime.
 * Stop ends the timer and cancels that lifetime, so a refresh still in flight is cancelled once
 * the control hides or unloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views.Controls;
public partial class DmxDeviceSettingsView : UserControl
{
    private CancellationTokenSource? _visibleLifetime; private SoundBoard.App.ViewModels.DmxDeviceSettingsViewModel? _model; private ViewModels.MainWindowViewModel? _owner;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    public DmxDeviceSettingsView()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateActivity(); Unloaded += (_, _) => Stop();
        // A new DataContext drops the cached model and owner, so UpdateActivity builds a fresh
        // view model for the new owner instead of reusing the old one.
        IsVisibleChanged += (_, _) => UpdateActivity(); DataContextChanged += (_, _) => { Stop(); _model = null; _owner = null; ContentPanel.DataContext = null; UpdateActivity(); };
        // Timed refreshes are skipped while the device drop-down is open, so the list is not
        // refreshed while the user is choosing from it.
        _timer.Tick += async (_, _) => { if (!DeviceSelector.IsDropDownOpen) await RefreshAsync(); };
    }
    private void UpdateActivity()
    {
        if (!IsLoaded || !IsVisible || DataContext is not MainWindowViewModel owner) { Stop(); return; }
        if (_model is null || owner != _owner)
        {
            _owner = owner;
            _model = new(owner.AppSettings, new Services.DmxUsbDiscovery());
            ContentPanel.DataContext = _model;
        }
        // Already active, so a repeated Loaded or visibility event returns here instead of
        // starting a second lifetime and timer.
        if (_visibleLifetime is not null) return;
        _visibleLifetime = new(); _timer.Start(); _ = RefreshAsync();
    }
    /// <summary>
    /// After Stop the lifetime is null, so late clicks or ticks complete at once without calling
    /// the view model.
    /// </summary>
    private Task RefreshAsync() => _model is null || _visibleLifetime is null ? Task.CompletedTask : _model.RefreshAsync(_visibleLifetime.Token);
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void Stop() { _timer.Stop(); _visibleLifetime?.Cancel(); _visibleLifetime?.Dispose(); _visibleLifetime = null; }
}
