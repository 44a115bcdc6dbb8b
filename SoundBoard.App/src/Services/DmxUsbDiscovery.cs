using System.Collections.Concurrent;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Text.RegularExpressions;

namespace SoundBoard.App.Services;

/// <summary>
/// One DMX-USB adapter as shown in the device picker.
/// </summary>
/// <param name="Id">Stable Windows device ID. Empty for the synthetic entry that disables DMX.</param>
/// <param name="Name">Friendly device name including the COM port, e.g. "DMX-USB Pro (COM3)".</param>
/// <param name="Port">COM port name, e.g. "COM3". Empty for the synthetic entry that disables DMX.</param>
/// <param name="Manufacturer">Manufacturer as reported by Windows; empty when unavailable.</param>
/// <param name="IsPresent">False when the adapter is not currently plugged in.</param>
public sealed record DmxUsbDevice(string Id, string Name, string Port, string Manufacturer, bool IsPresent)
{
    /// <summary>True for the synthetic "no device" entry that disables DMX output.</summary>
    public bool IsNone => Id.Length == 0;

    public string DisplayName => IsNone
        ? DesktopText.Get("UI_No_device_selected_caae0845") : IsPresent ? Name
        : DesktopText.Concat(Name, DesktopText.Get("UI_unavailable_33455858"));
}

/// <summary>
/// Finds DMX-USB adapters. <see cref="KnownDevices"/> holds the adapters found by the last
/// completed <see cref="ScanAsync"/>; it is empty until the first scan has finished.
/// </summary>
public interface IDmxUsbDiscovery
{
    Task<IReadOnlyList<DmxUsbDevice>> ScanAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adapters found by the last completed scan, ordered by COM port number. Empty until
    /// <see cref="ScanAsync"/> has completed.
    /// </summary>
    IReadOnlyList<DmxUsbDevice> KnownDevices => [];
}

/// <summary>
/// Finds USB serial adapters through WMI and extracts their Windows COM port names. The result of
/// the last completed scan is published with a volatile write and read with a volatile read, so
/// <see cref="KnownDevices"/> can be read from any thread while a scan replaces the list.
/// </summary>
public sealed class DmxUsbDiscovery : IDmxUsbDiscovery
{
    /// <summary>
    /// The field is static, so every instance shares the last completed scan; a new array is
    /// published whole and never mutated afterwards.
    /// </summary>
    private static DmxUsbDevice[] knownDevices = [];

    public IReadOnlyList<DmxUsbDevice> KnownDevices => Volatile.Read(ref knownDevices);

    /// <summary>
    /// Scans on a background thread: the query can take a moment on a busy machine and must
    /// never block the dialog that calls it.
    /// </summary>
    public Task<IReadOnlyList<DmxUsbDevice>> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<DmxUsbDevice>>(() =>
        {
            var found = new List<DmxUsbDevice>();
            const string scope = @"root\CIMV2";
            const string query = "SELECT Name, Manufacturer, PNPDeviceID, ConfigManagerErrorCode, Present "
                  + "FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'";
            // Non-rewindable forward-only enumeration avoids caching rows; the five-second timeout
            // bounds how long a stalled query can hold the scan thread.
            var options = new EnumerationOptions { ReturnImmediately = true, Rewindable = false, Timeout = TimeSpan.FromSeconds(5) };

            using var searcher = new ManagementObjectSearcher(scope, query, options);
            using var results = searcher.Get();
            foreach (ManagementObject entity in results)
            {
                // Each row is disposed as soon as it is read, and cancellation is checked per row
                // so a long enumeration stops early.
                using (entity)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string id = entity["PNPDeviceID"] as string ?? "";
                    string name = entity["Name"] as string ?? "";
                    string manufacturer = entity["Manufacturer"] as string ?? "";
                    // A missing ConfigManagerErrorCode counts as unhealthy, and Convert is used
                    // because WMI reports the code boxed as an unsigned integer.
                    bool healthy = entity["Present"] is true
                        && entity["ConfigManagerErrorCode"] is not null
                        && Convert.ToUInt32(entity["ConfigManagerErrorCode"]) == 0;

                    DmxUsbDevice? device = Parse(id, name, manufacturer, healthy);
                    if (device is not null)
                    {
                        found.Add(device);
                    }
                }
            }

            // Checked again after enumeration so a cancelled scan never replaces the published
            // list.
            cancellationToken.ThrowIfCancellationRequested();

            // Keep one entry per device ID (compared case-insensitively) and order by COM port number.
            DmxUsbDevice[] scanned = found
                .DistinctBy(d => d.Id, StringComparer.OrdinalIgnoreCase)
                .OrderBy(d => int.TryParse(d.Port.AsSpan(3), out int n) ? n : int.MaxValue)
                .ToArray();
            // Only a completed scan is published, so readers see either the old list or the whole
            // new one.
            Volatile.Write(ref knownDevices, scanned);
            return scanned;
        }, cancellationToken);
    }

    /// <summary>
    /// Parses a Win32_PnPEntity row into a device. Only healthy rows whose device ID is USB or
    /// FTDIBUS are accepted; the port comes from the friendly name's "(COMn)" suffix.
    /// </summary>
    public static DmxUsbDevice? Parse(string id, string name, string manufacturer, bool healthy)
    {
        if (!healthy
            || (!id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                && !id.StartsWith(@"FTDIBUS\", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // The port must be the final "(COMn)" in the name, e.g. "Adapter (COM12)" gives "COM12";
        // names with text after the parenthesis are rejected.
        Match match = Regex.Match(name, @"\((COM[0-9]+)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return null;
        }

        string displayName = string.IsNullOrWhiteSpace(manufacturer) ? name : $"{name} - {manufacturer}";
        // Ports are upper-cased so the sort, which skips the first three characters and parses the
        // rest, reads "com3" as 3.
        return new DmxUsbDevice(id, displayName, match.Groups[1].Value.ToUpperInvariant(), manufacturer, true);
    }
}
