/*
 * Describes one ESP DMX device from a scan as an immutable record and turns its raw status fields
 * into display text through DesktopText lookups. The positional values and the init-only status
 * properties feed the computed display properties. EspDmxScan pairs the device list with flags for
 * failed USB and network scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoundBoard.App.Services;

public sealed record EspDmxDevice(
    string Id, int Number, string Name, string Firmware,
    string Ssid, bool WifiConnected, string Ip, string UsbPort,
    bool Configurable)
{
    /// <summary>
    /// When reachable, joins only the non-empty parts: port "3" plus network gives "USB 3 + Wi-Fi".
    /// With no port and no network it yields an empty string. An unreachable device shows a dash.
    /// </summary>
    public string Connection => IsReachable
        ? string.Join(" + ", new[] { UsbPort.Length > 0 ? $"USB {UsbPort}" : "",
            NetworkReachable ? "Wi-Fi" : "" }.Where(s => s.Length > 0))
        : "—";
    /// <summary>
    /// Reachability wins. Otherwise zero to two missed scans read as still checking, and three or
    /// more as unreachable.
    /// </summary>
    public string CommunicationState => DesktopText.Get(IsReachable ? "DMX_Reachable" :
        MissedScans < 3 ? "DMX_CheckingConnection" : "DMX_Unreachable");
    public string LastSeenDisplay => LastSeen?.ToLocalTime().ToString("HH:mm:ss") ?? "—";
    /// <summary>
    /// Any value not listed, including an empty string, falls back to the unknown-state key.
    /// </summary>
    public static string StateLabel(string value) => DesktopText.Get(value switch {
        "not_configured" => "DMX_WifiNotConfigured",
        "starting" => "DMX_WifiStarting",
        "connecting" => "DMX_WifiConnecting",
        "waiting_ip" => "DMX_WifiWaitingIp",
        "connected" => "DMX_Connected",
        "retry_wait" => "DMX_WifiRetry",
        "error" => "DMX_WifiError",
        _ => "DMX_WifiUnknown"
    });

    /// <summary>
    /// An unreachable device shows unknown. A reachable but non-configurable one asks for a
    /// firmware update. Otherwise the reported WifiState label is used, or the WifiConnected flag
    /// when no state was reported.
    /// </summary>
    public string State => IsReachable ? Configurable
        ? (WifiState.Length > 0 ? StateLabel(WifiState) : DesktopText.Get(WifiConnected ? "DMX_Connected" : "DMX_NotConnected"))
        : DesktopText.Get("DMX_UpdateFirmware") : DesktopText.Get("DMX_WifiUnknown");
    /// <summary>
    /// The retry delay rounds up to whole seconds, so 1500 ms gives 2 and 0 gives 0. An empty
    /// problem or boot reason maps to the "none" or "other" key.
    /// </summary>
    public string WifiDetails => DesktopText.Format("DMX_WifiDetails",
        WifiAttempts, WifiRecoveries, (WifiRetryInMs + 999) / 1000, SignalDbm?.ToString() ?? "—") + "\n"
        + DesktopText.Format("DMX_WifiLastProblem",
            DesktopText.Get("DMX_Problem_" + (WifiLastProblem.Length == 0 ? "none" : WifiLastProblem)),
            LastDisconnectReason) + "\n" + DesktopText.Format("DMX_BootReason",
            DesktopText.Get("DMX_Boot_" + (BootReason.Length == 0 ? "other" : BootReason)))
        + "\n" + WifiHistory;

    public bool TimelineArchiveSupported { get; init; }
    public bool GroupSelectionSupported { get; init; }
    public string ShowSyncState => EspPlaybackCoordinator.StatusFor(Id);
    public bool LedDiagnosticSupported { get; init; }
    public bool LedDiagnosticRunning { get; init; }
    public int LedDiagnosticPositionMs { get; init; }
    public int LedDiagnosticDurationMs { get; init; }
    public string LedError { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a device built without setting it counts as reachable.
    /// </summary>
    public bool IsReachable { get; init; } = true;
    public bool NetworkReachable { get; init; }
    public int MissedScans { get; init; }
    public DateTimeOffset? LastSeen { get; init; }
    public string WifiState { get; init; } = "";
    public string WifiLastProblem { get; init; } = "";
    public string BootReason { get; init; } = "";
    public int WifiAttempts { get; init; }
    public int WifiRecoveries { get; init; }
    public int WifiRetryInMs { get; init; }
    public int LastDisconnectReason { get; init; }
    public int? SignalDbm { get; init; }
    public string WifiHistory { get; init; } = "";
}
public sealed record EspDmxScan(IReadOnlyList<EspDmxDevice> Devices, bool UsbFailed,
    bool NetworkFailed);
