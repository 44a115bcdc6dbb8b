/*
 * Drives a DMX universe over a serial port: SerialDmxFrameTransport writes one 513-byte frame per
 * Send, and DmxTestOutput runs a background loop that repeatedly sends either its own channel
 * buffer or frames from a caller-supplied provider. SetChannel and Blackout may be called from
 * other threads while RunAsync loops, so the buffer is shared under a lock and copied before each
 * send. Only one RunAsync loop across all instances runs at a time, and the buffer is blacked out
 * when the loop starts and when it ends.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace SoundBoard.App.Services
{
    public sealed class SerialDmxFrameTransport : IDmxFrameTransport, IDisposable
    {
        private SerialPort _port;

        public void Open(string port)
        {
            // 250000 baud, 8 data bits, no parity and two stop bits are the DMX512 line settings;
            // the 500 ms write timeout also bounds the drain wait in Send.
            _port = new SerialPort(port, 250000, Parity.None, 8, StopBits.Two)
            {
                Handshake = Handshake.None,
                WriteTimeout = 500
            };
            _port.Open();
        }

        public void Send(byte[] frame)
        {
            SerialPort port = _port ?? throw new InvalidOperationException(DesktopText.Get("UI_Output_is_not_open_f28d8ffe"));
            var flush = Stopwatch.StartNew();
            // Waits for the previous frame to drain so the break below does not cut it off, giving
            // up with a timeout once WriteTimeout (500 ms) has elapsed.
            while (port.BytesToWrite > 0)
            {
                if (flush.ElapsedMilliseconds >= port.WriteTimeout)
                    throw new TimeoutException(DesktopText.Get("UI_DMX_serial_output_did_not_83ae7daf"));
                Thread.Sleep(1);
            }
            // Holding the line in break, then releasing it for a mark, signals the start of a new
            // DMX packet before the data bytes.
            port.BreakState = true;
            Thread.Sleep(1);
            port.BreakState = false;
            Thread.Sleep(1);
            port.Write(frame, 0, frame.Length);
        }

        public void Dispose() => _port?.Dispose();
    }

    public sealed class DmxTestOutput
    {
        private readonly Func<IDmxFrameTransport> _factory;
        private readonly object _gate = new object();
        /// <summary>
        /// Static, so it serialises output across every DmxTestOutput instance, not just this one.
        /// </summary>
        private static readonly SemaphoreSlim OutputLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Index 0 is the start code and stays 0; indexes 1 to 512 hold the channel values.
        /// </summary>
        private readonly byte[] _frame = new byte[513];

        public DmxTestOutput(Func<IDmxFrameTransport> factory = null)
        {
            _factory = factory ?? (() => DmxConnectionManager.Shared.CreateLease());
        }

        public void SetChannel(int address, int value)
        {
            if (address < 1 || address > 512 || value < 0 || value > 255) throw new ArgumentOutOfRangeException();
            lock (_gate) _frame[address] = (byte)value;
        }

        public void Blackout()
        {
            lock (_gate) Array.Clear(_frame, 0, _frame.Length);
        }

        public Task RunAsync(string port, Action connected, System.Threading.CancellationToken token, Func<byte[]> frameProvider = null)
        {
            return Task.Run(() =>
            {
                // Non-blocking, so a second concurrent run fails at once instead of queuing.
                if (!OutputLock.Wait(0)) throw new InvalidOperationException(DesktopText.Get("UI_DMX_output_is_already_in_fc6de6ce"));
                try
                {
                    using (IDmxFrameTransport transport = _factory())
                    {
                        token.ThrowIfCancellationRequested();
                        transport.Open(port);
                        try
                        {
                            // Clears leftover channel values so output starts dark before
                            // connected is reported.
                            Blackout();
                            connected();
                            while (!token.IsCancellationRequested)
                            {
                                byte[] frame;
                                if (frameProvider != null)
                                {
                                    byte[] provided = frameProvider();
                                    // A null frame from the provider ends the loop normally, and
                                    // the finally block still sends blackout.
                                    if (provided == null) return;
                                    if (provided.Length != 513 || provided[0] != 0) throw new InvalidOperationException(DesktopText.Get("UI_Invalid_DMX_frame_f65bdbc1"));
                                    frame = provided;
                                }
                                else
                                {
                                    // Copying under the lock keeps SetChannel calls made during
                                    // the send from changing a frame halfway through.
                                    lock (_gate) frame = (byte[])_frame.Clone();
                                }
                                transport.Send(frame);
                                // About 25 ms between frames, cut short as soon as cancellation is
                                // signalled.
                                token.WaitHandle.WaitOne(25);
                            }
                        }
                        finally
                        {
                            Blackout();
                            // Three all-zero frames leave receivers on blackout before the
                            // transport is disposed; if Send throws here, the outer finally still
                            // releases the lock.
                            for (int i = 0; i < 3; i++) transport.Send(new byte[513]);
                        }
                    }
                }
                finally
                {
                    OutputLock.Release();
                }
            });
        }
    }
}
