/*
 * Shares one DMX port between a keep-alive mode and at most one lease, all behind one lock.
 * Keep-alive streams blackout frames on a timer while no lease is active, and the lease sends the
 * caller's frames. Leases reach the owner through Acquire, Send and Release. A failed write closes
 * the port, turns keep-alive off and leaves a failure status.
 */
namespace SoundBoard.App.Services;
public sealed class DmxConnectionManager : IDisposable {
    public static DmxConnectionManager Shared { get; } = new();
    private readonly object _gate = new();
    private readonly Func<IDmxFrameTransport> _factory;
    /// <summary>
    /// Zero-filled frame sized as a DMX start code plus 512 slots; it is sent whenever no lease is
    /// driving output.
    /// </summary>
    private readonly byte[] _blackout = new byte[513];
    private readonly System.Threading.Timer _idleTimer;
    private IDmxFrameTransport? _transport;
    private string? _port, _status = DesktopText.Get("UI_Keep_connection_active_is_off_3900a464");
    private bool _leased, _enabled, _disposed;
    public DmxConnectionManager(Func<IDmxFrameTransport>? factory = null) {
        _factory = factory ?? (() => new SerialDmxFrameTransport());
        // The timer starts stopped and SendIdle re-arms it as a one-shot 25 ms timer, so callbacks
        // never overlap.
        _idleTimer = new(_ => SendIdle(), null, -1, -1);
    }
    public (bool Enabled, string Status) State { get { lock (_gate) return (_enabled, _status!); } }
    public string? ActivePort { get { lock (_gate) return _port; } }
    public IDmxFrameTransport CreateLease() => new Lease(this);
    public void SetKeepAlive(string? port) { lock (_gate) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A blank port turns keep-alive off but leaves the port open while a lease still uses it.
        if (string.IsNullOrWhiteSpace(port)) { _enabled = false; _idleTimer.Change(-1, -1); if (!_leased) CloseTransport(); _status = _leased ? DesktopText.Get("UI_Keep_connection_active_is_off_737d8b89") : DesktopText.Get("UI_Keep_connection_active_is_off_3900a464"); return; }
        if (_transport != null && !string.Equals(_port, port, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(DesktopText.Get("UI_Another_DMX_port_is_open_ae4ad4d2"));
        // The leased transport is reused when the port matches, and the blackout is skipped while
        // leased so it doesn't replace the lease's output.
        try { OpenTransport(port); if (!_leased) _transport!.Send(_blackout); _enabled = true; UpdateStatus(); _idleTimer.Change(25, -1); }
        catch { _enabled = false; if (!_leased) CloseTransport(); throw; }
    }}
    /// <summary>
    /// A transport whose Open throws is disposed, not stored, so _transport is only ever an opened
    /// connection.
    /// </summary>
    private void OpenTransport(string port) { if (_transport != null) return; var transport = _factory(); try { transport.Open(port); _transport = transport; _port = port; } catch { transport.Dispose(); throw; } }
    private void Acquire(string port) { lock (_gate) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only one lease at a time: Open on a second lease fails until the first is disposed.
        if (_leased) throw new InvalidOperationException(DesktopText.Get("UI_DMX_output_is_already_in_e664e7f7"));
        if (_transport != null && !string.Equals(_port, port, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(DesktopText.Get("UI_Keep_connection_active_uses_another_a8311e6c"));
        OpenTransport(port); _leased = true; UpdateStatus();
    }}
    private void Send(byte[] frame) { lock (_gate) {
        if (!_leased || _transport == null || _disposed) throw new InvalidOperationException(DesktopText.Get("UI_DMX_port_disconnected_872616a1"));
        try { _transport.Send(frame); } catch { HandleFailure(); throw; }
    }}
    private void Release() { lock (_gate) {
        _leased = false;
        if (_disposed) return;
        // With keep-alive on, the port stays open and is blacked out; a failed write returns early
        // so the failure status is not overwritten.
        if (!_enabled) CloseTransport(); else try { _transport?.Send(_blackout); } catch { HandleFailure(); return; }
        UpdateStatus();
    }}
    /// <summary>
    /// Runs on the timer thread and writes only when no lease is active; it re-arms only if the
    /// failure path did not turn keep-alive off.
    /// </summary>
    private void SendIdle() { lock (_gate) {
        if (_disposed || !_enabled) return;
        try { if (!_leased) _transport?.Send(_blackout); }
        catch { HandleFailure(); }
        if (_enabled && !_disposed) _idleTimer.Change(25, -1);
    }}
    /// <summary>
    /// Callers already hold _gate.
    /// </summary>
    private void HandleFailure() { _enabled = false; _idleTimer.Change(-1, -1); CloseTransport(); _status = DesktopText.Get("UI_DMX_disconnected_or_write_failed_a5172180"); }
    private void UpdateStatus() { _status = _leased ? DesktopText.Format("UI_DMX_output_in_use_on_db740191", _port) : _enabled ? DesktopText.Format("UI_Connection_active_on_0_Sending_aa514b60", _port) : DesktopText.Get("UI_Keep_connection_active_is_off_3900a464"); }
    private void CloseTransport() { var transport = _transport; _transport = null; _port = null; try { transport?.Dispose(); } catch { } }
    /// <summary>
    /// The blackout is best-effort, and a failed write doesn't stop the port from closing.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _enabled = false; _idleTimer.Dispose(); try { _transport?.Send(_blackout); } catch { } CloseTransport(); } }
    /// <summary>
    /// Each lease opens at most once and releases the owner only after its own Open succeeded, so
    /// disposing twice or after a failed Open does nothing.
    /// </summary>
    private sealed class Lease(DmxConnectionManager owner) : IDmxFrameTransport {
        private bool _owned;
        public void Open(string port) { if (_owned) throw new InvalidOperationException(DesktopText.Get("UI_Port_already_open_51a580d1")); owner.Acquire(port); _owned = true; }
        public void Send(byte[] frame) {
            if (!_owned) throw new InvalidOperationException(DesktopText.Get("UI_Port_is_not_open_cb7e567e"));
            owner.Send(frame);
        }
        public void Dispose() { if (_owned) { _owned = false; owner.Release(); } }
    }
}
