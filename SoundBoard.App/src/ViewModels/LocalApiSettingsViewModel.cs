/*
 * Holds the editable settings for a local HTTP API server and restarts that server on request.
 * ApplyAsync checks the bind address and port, always stops the running server, and starts it
 * again only when Enabled is set, passing the caller's gateway delegates through to the server. A
 * busy flag blocks overlapping applies and drives IsEditable and CanApply, which are raised before
 * and after the work. Status and Address report each stage.
 */
using System;
using System.Diagnostics;
using System.Net;
using SoundBoard.App.Services;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoundBoard.App.ViewModels;

public sealed class LocalApiSettingsViewModel : ObservableObject
{
    /// <summary>
    /// One server instance is owned for the view model's whole lifetime, and every apply stops and
    /// restarts this same object.
    /// </summary>
    private readonly LocalApiServer _server = new();
    private bool _enabled;
    private string _port = "47831";
    private bool _busy;
    /// <summary>
    /// The starting status matches the disabled state, since _enabled starts false.
    /// </summary>
    private string _status = DesktopText.Get("UI_Disabled_75081b59");
    private string _address = "";
    private string _ipAddress = "127.0.0.1";

    public string IpAddress
    {
        get => _ipAddress;
        // SetProperty returns false when the value is unchanged, so the dependent notifications
        // are raised only on a real change.
        set { if (!SetProperty(ref _ipAddress, value)) return; OnPropertyChanged(nameof(IsIpAddressValid)); OnPropertyChanged(nameof(CanApply)); }
    }
    public bool IsIpAddressValid => LocalApiServer.TryParseBindAddress(IpAddress, out _);
    public bool CanApply => IsEditable && IsIpAddressValid;
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    public string Port { get => _port; set => SetProperty(ref _port, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Address { get => _address; private set => SetProperty(ref _address, value); }
    public bool IsEditable => !_busy;

    public async Task<bool> ApplyAsync(
        Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway,
        Func<Guid, DmxSyncRequest, CancellationToken, Task<LocalApiReply>>? syncGateway = null,
        Func<string, Guid?, PlaybackRequest, CancellationToken, Task<LocalApiReply>>? playbackGateway = null)
    {
        // A second call made while one is running returns false at once and is not queued.
        if (_busy) return false;
        if (!LocalApiServer.TryParseBindAddress(IpAddress, out var bindAddress))
        {
            Status = DesktopText.Get("UI_Enter_a_specific_IPv4_address_c695a599");
            return false;
        }
        // Ports below 1024 are rejected, so "80" fails and "47831" passes; text that is not a
        // number fails TryParse.
        if (!int.TryParse(Port, out var port) || port < 1024 || port > 65535)
        {
            Status = DesktopText.Get("UI_Enter_a_port_between_1024_3c095c13");
            return false;
        }
        _busy = true;
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(CanApply));
        try
        {
            Status = DesktopText.Get("UI_Stopping_6f68db10");
            // Stopping first means that a disabled setting or a failed start leaves no server
            // running.
            await _server.StopAsync();
            Address = "";
            if (!Enabled)
            {
                Status = DesktopText.Get("UI_Disabled_75081b59");
                return true;
            }
            Status = DesktopText.Get("UI_Starting_82b93630");
            await _server.StartAsync(bindAddress.ToString(), port, gateway, syncGateway, playbackGateway);
            // Writes the parsed address back in its canonical text form.
            IpAddress = bindAddress.ToString();
            Address = $"http://{bindAddress}:{port}/api/v1";
            // A loopback bind address gets the local-only status, and any other address gets the
            // LAN status.
            Status = IPAddress.IsLoopback(bindAddress) ? DesktopText.Get("UI_Running_local_only_no_authentication_8e52ec90") : DesktopText.Get("UI_Running_LAN_no_authentication_05bf9e9f");
            return true;
        }
        catch (Exception exception)
        {
            Trace.TraceError("Local API startup: " + exception);
            Status = DesktopText.Get("UI_Cannot_start_IP_unavailable_on_e3b9e379");
            return false;
        }
        finally
        {
            // Runs on every exit, including the early return for the disabled case, so the
            // controls are always unlocked again.
            _busy = false;
            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(CanApply));
        }
    }

    /// <summary>
    /// Stops the server without touching Status, Address or the busy flag.
    /// </summary>
    public Task StopAsync() => _server.StopAsync();
}
