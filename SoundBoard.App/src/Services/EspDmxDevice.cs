/*
 * Immutable record describing one DMX device as seen over USB and/or Wi-Fi, with init-only
 * diagnostic values and computed properties that turn those raw values into localized display text
 * through DesktopText. The show sync state is not stored but read from EspPlaybackCoordinator by
 * Id. Display properties fall back to "—" when data is missing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;

namespace SoundBoard.App.Services;

/// <summary>DMX device reachable over USB or Wi-Fi.</summary>
public sealed record EspDmxDevice(
    string Id,
    int Number,
    string Name,
    string Firmware,
    string Ssid,
    bool WifiConnected,
    string Ip,
    string UsbPort,
    bool Configurable)
{
    public string FirmwareHardware { get; init; } = "";
    /// <summary>
    /// Strips the probe prefix, so "mediaboard-dmx-probe-1.4" shows as "1.4". Other firmware
    /// strings show unchanged, and a blank one shows "—".
    /// </summary>
    public string FirmwareVersionDisplay => !string.IsNullOrWhiteSpace(Firmware)
        ? Firmware.StartsWith("mediaboard-dmx-probe-", StringComparison.Ordinal)
            ? Firmware["mediaboard-dmx-probe-".Length..] : Firmware : "—";
    public bool BatteryLogSupported { get; init; }
    public bool TimelineArchiveSupported { get; init; }
    public bool GroupSelectionSupported { get; init; }
    /// <summary>
    /// Looked up on every read, so it has no backing field and takes no part in record equality.
    /// </summary>
    public string ShowSyncState => EspPlaybackCoordinator.StatusFor(Id);
    public bool LedDiagnosticSupported { get; init; }
    public bool LedDiagnosticRunning { get; init; }
    public int LedDiagnosticPositionMs { get; init; }
    public int LedDiagnosticDurationMs { get; init; }
    public string LedError { get; init; } = "";

    /// <summary>
    /// Defaults to true, so a device built without setting this counts as reachable.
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
    public string MediaBoardLinkState { get; init; } = "";
    public int WifiInitAttempts { get; init; }
    public int WifiInitFailures { get; init; }
    public int WifiInitRetryInMs { get; init; }
    /// <summary>
    /// Joins only the non-empty parts. Port "COM3" plus network gives "USB COM3 + Wi-Fi", and
    /// neither gives an empty string while reachable.
    /// </summary>
    public string Connection => IsReachable
        ? string.Join(" + ", new[] { UsbPort.Length > 0 ? "USB " + UsbPort : "", NetworkReachable ? "Wi-Fi" : "" }.Where(s => s.Length > 0))
        : "—";
    /// <summary>
    /// An unreachable device shows "checking" while MissedScans is below 3, and "unreachable" from
    /// the third missed scan on.
    /// </summary>
    public string CommunicationState => DesktopText.Get(IsReachable
        ? "DMX_Reachable"
        : MissedScans < 3 ? "DMX_CheckingConnection" : "DMX_Unreachable");
    public string LastSeenDisplay => LastSeen?.ToLocalTime().ToString("HH:mm:ss") ?? "—";
    /// <summary>
    /// Any value not listed, including an empty one, maps to DMX_WifiUnknown.
    /// </summary>
    public static string StateLabel(string value) => DesktopText.Get(value switch
    {
        "not_configured" => "DMX_WifiNotConfigured",
        "starting" => "DMX_WifiStarting",
        "connecting" => "DMX_WifiConnecting",
        "waiting_ip" => "DMX_WifiWaitingIp",
        "connected" => "DMX_Connected",
        "retry_wait" => "DMX_WifiRetry",
        "error" => "DMX_WifiError",
        _ => "DMX_WifiUnknown",
    });
    /// <summary>
    /// A non-configurable device asks for a firmware update. When no WifiState was reported, the
    /// WifiConnected flag decides.
    /// </summary>
    public string State => IsReachable
        ? Configurable
            ? WifiState.Length == 0 ? DesktopText.Get(WifiConnected ? "DMX_Connected" : "DMX_NotConnected") : StateLabel(WifiState)
            : DesktopText.Get("DMX_UpdateFirmware")
        : DesktopText.Get("DMX_WifiUnknown");
    /// <summary>
    /// Retry times round up to whole seconds: 1500 ms gives (1500+999)/1000 = 2. An empty problem
    /// maps to "none" and an empty boot reason to "other". The network-health line is added only
    /// when MediaBoardLinkState is set.
    /// </summary>
    public string WifiDetails => DesktopText.Format("DMX_WifiDetails", WifiAttempts, WifiRecoveries, (WifiRetryInMs + 999) / 1000,
        SignalDbm?.ToString() ?? "—") + "\n" + DesktopText.Format("DMX_WifiLastProblem", DesktopText.Get("DMX_Problem_" + (WifiLastProblem.Length == 0 ? "none" : WifiLastProblem)), LastDisconnectReason)
        + "\n" + DesktopText.Format("DMX_BootReason", DesktopText.Get("DMX_Boot_" + (BootReason.Length == 0 ? "other" : BootReason)))
        + "\n" + WifiHistory
        + (MediaBoardLinkState.Length == 0 ? "" : "\n" + DesktopText.Format("DMX_NetworkHealth", WifiInitAttempts, WifiInitFailures,
            (WifiInitRetryInMs + 999) / 1000, DesktopText.Get("DMX_AppLink_" + MediaBoardLinkState)));
}
