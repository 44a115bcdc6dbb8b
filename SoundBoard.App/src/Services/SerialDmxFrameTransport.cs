using System.IO.Ports;

namespace SoundBoard.App.Services;

/// <summary>Live serial transport for professional DMX adapters.</summary>
public sealed class SerialDmxFrameTransport : IDmxFrameTransport
{
    private SerialPort? _port;

    /// <inheritdoc />
    public void Open(string port)
    {
        // DMX512 line settings: 250000 baud, 8 data bits, no parity, two stop bits.
        _port = new SerialPort(port, 250000, Parity.None, 8, StopBits.Two)
        {
            Handshake = Handshake.None, WriteTimeout = 500
        };
        _port.Open();
    }

    /// <inheritdoc />
    public void Send(byte[] frame)
    {
        var port = _port ?? throw new InvalidOperationException(DesktopText.Get("UI_Output_is_not_open_f28d8ffe"));
        // A non-blocking driver buffer completion is not a DMX timing guarantee; preserve the frame
        // until its bytes have drained so the hardware retains one coherent complete DMX512 update.
        var drain = System.Diagnostics.Stopwatch.StartNew();
        // Waiting for the previous frame to drain keeps the break below from cutting into its
        // bytes; WriteTimeout doubles as the drain limit.
        while (port.BytesToWrite > 0)
        {
            if (drain.ElapsedMilliseconds >= port.WriteTimeout)
                throw new TimeoutException(DesktopText.Get("UI_DMX_serial_output_did_not_83ae7daf"));
            Thread.Sleep(1);
        }
        // DMX receivers resynchronize from this active-low break followed by the mark-after-break.
        port.BreakState = true;
        // Sleep granularity makes the break and mark-after-break last at least one millisecond,
        // longer than DMX requires.
        Thread.Sleep(1);
        port.BreakState = false;
        Thread.Sleep(1);
        port.Write(frame, 0, frame.Length);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Safe to call before Open; the port field is never cleared, so Send after Dispose reaches
        // the disposed port.
        _port?.Dispose();
    }
}
