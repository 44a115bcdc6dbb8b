/*
 * Defines the DMX link choice (automatic, USB or Wi-Fi) and a disposable transport that opens a
 * port and sends byte frames.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;

namespace SoundBoard.App.Services;

public enum EspDmxTransport
{
    Automatic,
    Usb,
    Wifi
}

public interface IDmxFrameTransport : IDisposable
{
    void Open(string port);
    void Send(byte[] frame);
}
