using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace SoundBoard.App.Services;

public sealed record EspDmxConfiguration(int Number, string Name, string? Ssid, string? Password);

public interface IEspDmxDeviceService
{
    Task<EspDmxScan> ScanAsync(CancellationToken token);

    Task SaveAsync(EspDmxDevice device, EspDmxConfiguration configuration, CancellationToken token);

    /// <summary>
    /// start chooses between beginning and ending the LED blink; an updated device is returned.
    /// </summary>
    Task<EspDmxDevice> LedDiagnosticAsync(
        EspDmxDevice device,
        bool start,
        CancellationToken token,
        EspDmxTransport transport = EspDmxTransport.Automatic);

    public Task<JsonElement> TimelineCommandAsync(
        EspDmxDevice device,
        string command,
        Dictionary<string, object?>? fields,
        CancellationToken token,
        EspDmxTransport transport = EspDmxTransport.Automatic)
    {
        // Implementations that don't override this inherit a default that always throws, so
        // callers must expect NotSupportedException on any device service lacking timeline
        // support.
        throw new NotSupportedException();
    }
}
