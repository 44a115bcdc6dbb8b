using System.IO.Ports;

namespace SoundBoard.App.Services;

/// <summary>Keeps the selected device refreshed until cancelled.</summary>
public sealed class DmxTestOutput
{
    // Only one output may drive a device at a time.
    private static readonly SemaphoreSlim OutputLock = new(1, 1);

    private readonly Func<IDmxFrameTransport> _factory;
    private readonly object _gate = new();
    /// <summary>
    /// Slot 0 is the DMX start code and stays zero; slots 1 to 512 hold channel values, matching
    /// one-based addresses.
    /// </summary>
    private readonly byte[] _frame = new byte[513];

    /// <summary>Uses a lease from the shared connection manager by default.</summary>
    public DmxTestOutput(Func<IDmxFrameTransport>? factory = null) => _factory =
        factory ?? (() => DmxConnectionManager.Shared.CreateLease());

    /// <summary>Sets a one-based address for the next refresh of the active device.</summary>
    public void SetChannel(int address, int value)
    {
        if (address is < 1 or > 512 || value is < 0 or > 255) throw new ArgumentOutOfRangeException();
        lock (_gate) _frame[address] = (byte)value;
    }

    /// <summary>Requests all channels to reach zero.</summary>
    public void Blackout() { lock (_gate) Array.Clear(_frame); }

    /// <summary>Runs until cancelled, refreshing the selected port about forty times per second.</summary>
    public Task RunAsync(string port, Action connected, CancellationToken token, Func<byte[]?>? frameProvider = null) => Task.Run(() =>
    {
        // Wait(0) fails immediately instead of queuing when another run already holds the device.
        if (!OutputLock.Wait(0)) throw new InvalidOperationException(DesktopText.Get("UI_DMX_output_is_already_in_fc6de6ce"));
        try
        {
            using var transport = _factory();
            // Checked before Open so a run cancelled while starting never touches the port.
            token.ThrowIfCancellationRequested();
            transport.Open(port);
            try
            {
                // Clears values left from an earlier run before the caller is told the device is
                // live.
                Blackout();
                connected();
                while (!token.IsCancellationRequested)
                {
                    byte[] frame;
                    if (frameProvider is not null)
                    {
                        // A null frame from the provider ends the run.
                        var custom = frameProvider();
                        if (custom is null) return;
                        // Provider frames must match the 513-byte layout with a zero start code,
                        // or receivers misread them.
                        if (custom.Length != 513 || custom[0] != 0)
                            throw new InvalidOperationException(DesktopText.Get("UI_Invalid_DMX_frame_f65bdbc1"));
                        frame = custom;
                    }
                    else lock (_gate) frame = (byte[])_frame.Clone();
                    transport.Send(frame);
                    // Roughly 25 ms per cycle gives about forty frames a second; cancellation
                    // wakes the wait early.
                    token.WaitHandle.WaitOne(25);
                }
            }
            finally
            {
                Blackout();
                // Several zero frames give the blackout a better chance of landing; if Send throws
                // here, the exception replaces the original one.
                for (var i = 0; i < 3; i++) transport.Send(new byte[513]);
            }
        }
        finally { OutputLock.Release(); }
    });
}
