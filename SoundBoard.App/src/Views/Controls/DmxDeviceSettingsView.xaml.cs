/*
 * Keeps a device-settings model alive only while the control is loaded, visible and bound to a
 * main window view model, refreshing it at once and then every three seconds. Each activation
 * creates a fresh cancellation source, and its token is passed to every refresh. Stop cancels that
 * source, so refreshes started under an earlier activation are told to give up. A new data context
 * discards the model, and a different owner causes a new one to be built from that owner's app
 * settings.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SoundBoard.App.Views.Controls
{
    public partial class DmxDeviceSettingsView : UserControl
    {
        readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
        CancellationTokenSource? _visibleLifetime;
        ViewModels.DmxDeviceSettingsViewModel? _model;
        ViewModels.MainWindowViewModel? _owner;

        public DmxDeviceSettingsView()
        {
            InitializeComponent();
            Loaded += (_, _) => UpdateActivity();
            Unloaded += (_, _) => Stop();
            IsVisibleChanged += (_, _) => UpdateActivity();
            DataContextChanged += (_, _) =>
            {
                Stop();
                _model = null;
                _owner = null;
                ContentPanel.DataContext = null;
                UpdateActivity();
            };
            // Ticks are skipped while the device drop-down is open, so the list is not refreshed
            // while the user is choosing from it.
            _timer.Tick += async (_, _) => { if (!DeviceSelector.IsDropDownOpen) await RefreshAsync(); };
        }

        void UpdateActivity()
        {
            if (!IsLoaded || !IsVisible || DataContext is not ViewModels.MainWindowViewModel owner)
            {
                Stop();
                return;
            }
            if (_model == null || owner != _owner)
            {
                _owner = owner;
                _model = new ViewModels.DmxDeviceSettingsViewModel(owner.AppSettings, new Services.DmxUsbDiscovery());
                ContentPanel.DataContext = _model;
            }
            // An existing source marks an active session. Returning here keeps repeated Loaded and
            // IsVisibleChanged events from starting a second session or an extra immediate
            // refresh.
            if (_visibleLifetime != null) return;
            _visibleLifetime = new CancellationTokenSource();
            _timer.Start();
            _ = RefreshAsync();
        }

        /// <summary>
        /// Does nothing when there is no model or no active session, for example when the refresh
        /// button is clicked after the control was hidden.
        /// </summary>
        Task RefreshAsync() => _model == null || _visibleLifetime == null
            ? Task.CompletedTask : _model.RefreshAsync(_visibleLifetime.Token);
        async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
        void Stop()
        {
            _timer.Stop();
            _visibleLifetime?.Cancel();
            _visibleLifetime?.Dispose();
            _visibleLifetime = null;
        }
    }
}
