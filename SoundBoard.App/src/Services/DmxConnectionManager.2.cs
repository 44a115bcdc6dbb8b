/*
 * Shares one DMX frame transport between a keep-alive mode and at most one exclusive lease, with
 * all state guarded by a single lock. SetKeepAlive opens the port, and a one-shot 25 ms timer then
 * re-arms itself to resend a zero-filled frame whenever no lease is writing. CreateLease returns a
 * wrapper whose Open, Send and Dispose route to Acquire, Send and Release. When the lease is
 * released, the port is closed if keep-alive is off; if keep-alive is on, the port gets the zero
 * frame and stays open. A failed send disables keep-alive, closes the transport and leaves a
 * failure status.
 */
namespace SoundBoard.App.Services;
public sealed class DmxConnectionManager:IDisposable
{
    public static DmxConnectionManager Shared{get;} = new();
    /// <summary>
    /// Called each time a port is opened, so every open gets a fresh transport; the default is
    /// serial.
    /// </summary>
    private readonly Func<IDmxFrameTransport> _factory;
    private readonly object _gate=new();
    private readonly System.Threading.Timer _idleTimer;
    /// <summary>
    /// Zero-filled frame sent while idle, after a lease ends and on dispose.
    /// </summary>
    private readonly byte[] _blackout=new byte[513];
    private IDmxFrameTransport? _transport;
    private string? _port;
    /// <summary>
    /// _leased means a lease owns output; _enabled means keep-alive is on.
    /// </summary>
    private bool _leased, _enabled, _disposed;
    private string _status=DesktopText.Get("UI_Keep_connection_active_is_off_3900a464");
    public DmxConnectionManager(Func<IDmxFrameTransport>? factory=null)
    {
        _factory=factory??(()=>new SerialDmxFrameTransport());
        // Created disarmed; SendIdle re-arms it one shot at a time, so ticks never overlap.
        _idleTimer=new System.Threading.Timer(_=>SendIdle(),null,Timeout.Infinite,Timeout.Infinite);
    }
    public (bool Enabled,string Status) State{get{lock(_gate)return (_enabled,_status);}}
    public string? ActivePort{get{lock(_gate)return _port;}}
    public IDmxFrameTransport CreateLease()=>new Lease(this);
    public void SetKeepAlive(string? port)
    {
        lock(_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed,this);
            if(string.IsNullOrWhiteSpace(port))
            {
                _enabled=false;_idleTimer.Change(Timeout.Infinite,Timeout.Infinite);
                // A lease still needs the port, so only the status changes while it is held.
                if(!_leased)CloseTransport();
                _status=_leased?DesktopText.Get("UI_Keep_connection_active_is_off_737d8b89"):DesktopText.Get("UI_Keep_connection_active_is_off_3900a464");
                return;
            }
            // One port at a time; the comparison ignores case, so "COM3" and "com3" count as the
            // same port.
            if(_transport!=null&&!string.Equals(_port,port,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(DesktopText.Get("UI_Another_DMX_port_is_open_ae4ad4d2"));
            try
            {
                OpenTransport(port);
                // Skipped while leased so the zero frame never overwrites lease output.
                if(!_leased)_transport!.Send(_blackout);
                _enabled=true;UpdateStatus();_idleTimer.Change(25,Timeout.Infinite);
            }
            catch
            {
                // A lease keeps its transport even when enabling keep-alive fails.
                _enabled=false;if(!_leased)CloseTransport();
                throw;
            }
        }
    }
    private void OpenTransport(string port)
    {
        // No-op if already open; a transport whose Open throws is disposed, and _transport stays
        // null.
        if(_transport!=null)return;
        var t=_factory();
        try{t.Open(port);_transport=t;_port=port;}
        catch{t.Dispose();throw;}
    }
    private void Acquire(string port)
    {
        lock(_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed,this);
            // Only one lease at a time, but it may reuse a keep-alive transport already open on
            // the same port.
            if(_leased)throw new InvalidOperationException(DesktopText.Get("UI_DMX_output_is_already_in_e664e7f7"));
            if(_transport!=null&&!string.Equals(_port,port,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(DesktopText.Get("UI_Keep_connection_active_uses_another_a8311e6c"));
            OpenTransport(port);_leased=true;UpdateStatus();
        }
    }
    private void Send(byte[] frame)
    {
        lock(_gate)
        {
            if(!_leased||_transport==null||_disposed)throw new InvalidOperationException (DesktopText.Get("UI_DMX_port_disconnected_872616a1"));
            // The failure is recorded, then rethrown so the lease caller sees it.
            try{_transport.Send(frame);}catch{HandleFailure();throw;}
        }
    }
    private void Release()
    {
        lock(_gate)
        {
            _leased=false;
            if(_disposed)return;
            // The timer kept running during the lease, so keep-alive resumes on its own; on
            // failure, returning skips UpdateStatus and the failure status stays.
            if(!_enabled)CloseTransport();else try{_transport?.Send(_blackout);}catch{HandleFailure();return;}
            UpdateStatus();
        }
    }
    private void SendIdle()
    {
        lock(_gate)
        {
            // Returning without re-arming ends the timer loop.
            if(_disposed||!_enabled) return;
            // While leased the tick sends nothing but keeps the loop alive.
            try{if(!_leased)_transport?.Send(_blackout);}catch{HandleFailure();}
            // Rechecked because HandleFailure may have just cleared _enabled.
            if(_enabled && !_disposed)_idleTimer.Change(25,Timeout.Infinite);
        }
    }
    private void HandleFailure(){_enabled=false;_idleTimer.Change(Timeout.Infinite,Timeout.Infinite);CloseTransport();_status=DesktopText.Get("UI_DMX_disconnected_or_write_failed_a5172180");}
    /// <summary>
    /// Status precedence is lease, then keep-alive, then off.
    /// </summary>
    private void UpdateStatus()=>_status=_leased?DesktopText.Format("UI_DMX_output_in_use_on_db740191",_port!):_enabled?DesktopText.Format("UI_Connection_active_on_0_Sending_aa514b60",_port!):DesktopText.Get("UI_Keep_connection_active_is_off_3900a464");
    /// <summary>
    /// Fields are cleared before disposal, and disposal errors are swallowed.
    /// </summary>
    private void CloseTransport(){var t=_transport;_transport=null;_port=null;try{t?.Dispose();}catch{}}
    public void Dispose()
    {
        lock(_gate)
        {
            if(_disposed)return;_disposed=true;_enabled=false;_idleTimer.Dispose();
            // Best-effort zero frame before the port closes.
            try{_transport?.Send(_blackout);}catch{}
            CloseTransport();
        }
    }
    /// <summary>
    /// _owned is set only after Acquire succeeds, so a failed Open or a second Dispose never
    /// releases the manager.
    /// </summary>
    private sealed class Lease:IDmxFrameTransport
    {
        private DmxConnectionManager? _owner;
        private bool _owned;
        public Lease(DmxConnectionManager owner)=>_owner=owner;
        public void Open(string port){if(_owned)throw new InvalidOperationException(DesktopText.Get("UI_Port_already_open_51a580d1"));_owner!.Acquire(port);_owned=true;}
        public void Send(byte[] frame){if(!_owned)throw new InvalidOperationException (DesktopText.Get("UI_Port_is_not_open_cb7e567e"));_owner!.Send(frame);}
        public void Dispose(){if(!_owned)return;_owned=false;_owner!.Release();}
    }
}
