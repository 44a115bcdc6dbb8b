/*
 * Finds controller boards over USB serial ports and UDP broadcast, turns their JSON status replies
 * into EspDmxDevice records, and sends configuration, LED diagnostic and timeline commands to
 * them. ScanAsync runs the serial probe and the network discovery at the same time. Parse checks
 * each reply, and Merge folds the USB and network sightings of one device id into a single entry.
 * Every command path first resolves a transport. Serial paths hold the static UsbLock, check again
 * that the port is still present and usually confirm the device id with a status exchange before
 * writing. Replies are matched to requests by command name, and on UDP and timeline paths also by
 * a fresh per-request nonce.
 */
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

namespace SoundBoard.App.Services;

public sealed class EspDmxDeviceService : IEspDmxDeviceService
{
    /// <summary>
    /// UDP port used as the destination for discovery and commands. Discovery replies must also
    /// come from this port.
    /// </summary>
    public const int DiscoveryPort = 6455;
    /// <summary>Set (AppSettings.EspDiscoveryAddress), discovery asks this address instead of every interface's broadcast.</summary>
    public static string DiscoveryAddress { get; set; } = "";
    /// <summary>
    /// The gate is static, so every instance of the service shares it. Each serial exchange
    /// sequence runs under it, so two callers never open or talk to ports at the same time.
    /// </summary>
    private static readonly SemaphoreSlim UsbLock = new(1, 1);
    private readonly IDmxUsbDiscovery _usb;
    public EspDmxDeviceService() : this(new DmxUsbDiscovery()) { }
    /// <summary>
    /// The injected discovery supplies the list of present serial ports. The parameterless
    /// constructor uses DmxUsbDiscovery.
    /// </summary>
    public EspDmxDeviceService(IDmxUsbDiscovery usb) => _usb = usb;
    /// <summary>
    /// A port counts only if it is present and its Id contains this identifier, compared
    /// case-insensitively.
    /// </summary>
    public static bool IsEspPort(DmxUsbDevice d) => d.IsPresent && d.Id.Contains("VID_303A&PID_1001", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing keys and non-string values both read as "", so callers compare against "" rather
    /// than checking for null.
    /// </summary>
    private static string Text(JsonElement r, string key) => r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only a JSON true literal counts. The string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Flag(JsonElement r, string key) => r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns null whenever the reply fails the protocol checks, so callers treat null as "not a
    /// device" rather than as an error. The usb and ip arguments describe how the reply arrived and
    /// decide NetworkReachable.
    /// </summary>
    public static EspDmxDevice? Parse(JsonElement r, string usb = "", string ip = "")
    {
        // Out-of-range values become 0 instead of being clamped. For example, 15000 reads as 0,
        // while 9000 is kept.
        int Milliseconds(string key)
        {
            if (!r.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n is < 0 or > 12000) return 0;
            return n;
        }

        // Missing, non-numeric or non-Int32 values such as 2.5 read as 0.
        int Number(string key)
        {
            if (!r.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n)) return 0;
            return n;
        }

        // Limits free text to a fixed vocabulary. Any unlisted value, including a differently
        // cased one, becomes "".
        string Known(string key, string[] allowed)
        {
            var value = Text(r, key);
            return allowed.Contains(value) ? value : "";
        }
        if (r.ValueKind != JsonValueKind.Object) return null;
        var id = Text(r, "device_id"); var firmware = Text(r, "firmware");
        // A serial reply with no device_id whose firmware carries the probe prefix still yields an
        // entry. Its key is "usb:" plus the port, its number is 0, and its final flag is false
        // where full replies pass true. The usb: prefix keeps it from ever merging with a network
        // entry.
        if (usb.Length > 0 && id.Length == 0 && firmware.StartsWith("mediaboard-dmx-probe-", StringComparison.Ordinal))
            return new(("usb:" + usb), 0, "ESP32", firmware, "", Flag(r, "wifi_connected"), "", usb, false);
        // A full reply must name the protocol and carry protocol_version exactly 1. Its device_id
        // must be exactly twelve lowercase hex digits and its number an integer from 0 to 65535.
        // For example, "A1B2C3D4E5F6" fails because of the uppercase letters.
        if (Text(r, "protocol") != "mediaboard-dmx" || !r.TryGetProperty("protocol_version", out var ver) || ver.ValueKind != JsonValueKind.Number || !ver.TryGetInt32(out var v) || v != 1 || !Regex.IsMatch(id, "^[0-9a-f]{12}$") || !r.TryGetProperty("number", out var num) || num.ValueKind != JsonValueKind.Number || !num.TryGetInt32(out var n) || n is < 0 or > 65535) return null;
        var name = Text(r, "name"); var ssid = Text(r, "ssid");
        // name and ssid are limited in UTF-8 bytes but firmware in UTF-16 chars, so an 80-char
        // firmware string passes even if it is longer in bytes.
        if (Encoding.UTF8.GetByteCount(name) > 64 || name.Any(char.IsControl) || Encoding.UTF8.GetByteCount(ssid) > 32 || firmware.Length > 80) return null;
        // A caller-supplied ip wins. Otherwise the reported wifi_ip is used only when the device
        // says it is connected and the address is IPv4.
        if (ip.Length == 0 && Flag(r, "wifi_connected") && IPAddress.TryParse(Text(r, "wifi_ip"), out var a) && a.AddressFamily == AddressFamily.InterNetwork) ip = a.ToString();
        var history = new List<string>();
        // At most five history entries are read, and entries without a numeric at_ms are dropped.
        // Times are whole seconds, so at_ms 12500 becomes "12s: " followed by the state label.
        if (r.TryGetProperty("wifi_history", out var historyElement) && historyElement.ValueKind == JsonValueKind.Array)
            foreach (var entry in historyElement.EnumerateArray().Take(5))
                if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("at_ms", out var at) && at.ValueKind == JsonValueKind.Number && at.TryGetUInt64(out var ms)) history.Add(ms / 1000 + "s: " + EspDmxDevice.StateLabel(Text(entry, "state")));
        // NetworkReachable is true only for replies that came over the network with an address.
        // Serial replies always get false here, and Merge restores it from the network sighting. A
        // wifi_rssi_dbm that is present but not numeric gives 0, not null.
        return new(id, n, name, firmware, ssid, Flag(r, "wifi_connected"), ip, usb, true)
        {
            TimelineArchiveSupported = Flag(r, "timeline_archive_supported"),
            GroupSelectionSupported = Flag(r, "group_selection_supported"),
            BatteryLogSupported = Flag(r, "battery_log_supported"),
            NetworkReachable = usb.Length == 0 && ip.Length > 0,
            WifiState = Known("wifi_state", ["not_configured", "starting", "connecting", "waiting_ip", "connected", "retry_wait", "error"]),
            WifiLastProblem = Known("wifi_last_problem", ["none", "disconnected", "network_not_found", "authentication_failed", "connection_timeout", "dhcp_timeout", "ip_lost", "driver_error", "manual_reconnect"]),
            BootReason = Known("boot_reason", ["power_on", "external_reset", "software_reset", "panic", "watchdog", "brownout", "usb_reset", "power_glitch", "other"]),
            WifiAttempts = Math.Max(0, Number("wifi_attempts")),
            WifiRecoveries = Math.Max(0, Number("wifi_recoveries")),
            WifiRetryInMs = Math.Clamp(Number("wifi_retry_in_ms"), 0, 30000),
            LastDisconnectReason = Number("wifi_last_disconnect_reason"),
            SignalDbm = r.TryGetProperty("wifi_rssi_dbm", out _) ? Math.Clamp(Number("wifi_rssi_dbm"), -127, 0) : null,
            WifiHistory = string.Join("\n", history),
            LedDiagnosticSupported = Flag(r, "led_diagnostic_supported"),
            LedDiagnosticRunning = Flag(r, "led_diagnostic_running"),
            LedDiagnosticPositionMs = Milliseconds("led_diagnostic_position_ms"),
            LedDiagnosticDurationMs = Milliseconds("led_diagnostic_duration_ms"),
            LedError = Text(r, "led_error")
        };
    }

    public static IReadOnlyList<EspDmxDevice> Merge(IEnumerable<EspDmxDevice> devices) =>
        devices.GroupBy(d => d.Id).Select(g => g.OrderByDescending(x => x.UsbPort.Length > 0).First() with { Ip = g.Select(x => x.Ip).FirstOrDefault(x => x.Length > 0) ?? "", NetworkReachable = g.Any(x => x.NetworkReachable) }).OrderBy(d => d.Number).ThenBy(d => d.Name).ToArray();
    /// <summary>
    /// Unlike Parse, this rejects number 0. Leaving both Ssid and Password null is valid and means
    /// SaveAsync sends no Wi-Fi fields. An Ssid with a null Password, or a Password without an
    /// Ssid, is invalid.
    /// </summary>
    public static bool IsValid(EspDmxConfiguration c)
    {
        if (c.Number is < 1 or > 65535 || string.IsNullOrWhiteSpace(c.Name) || Encoding.UTF8.GetByteCount(c.Name) > 64 || c.Name.Any(char.IsControl)) return false;
        if (c.Ssid is null && c.Password is null) return true;
        if (c.Ssid is null || c.Ssid.Length == 0 || Encoding.UTF8.GetByteCount(c.Ssid) > 32 || c.Ssid.Any(char.IsControl)) return false;
        if (c.Password is null) return false;
        // The password rule counts UTF-8 bytes, 8 to 63 inclusive, so a seven-byte or a 64-byte
        // password fails.
        var n = Encoding.UTF8.GetByteCount(c.Password);
        return n is >= 8 and <= 63 && !c.Password.Any(char.IsControl);
    }
    public async Task<EspDmxScan> ScanAsync(CancellationToken token)
    {
        // The two local functions below set these flags, so a failing side is reported in the
        // result instead of failing the whole scan.
        bool usbFailed = false, netFailed = false;
        async Task<List<EspDmxDevice>> Usb()
        {
            var result = new List<EspDmxDevice>();
            try
            {
                // The port list is fetched before taking UsbLock; only the serial exchanges run
                // under it.
                var ports = await _usb.ScanAsync(token);
                await UsbLock.WaitAsync(token);
                try
                {
                    // A failure on one port marks usbFailed, but the loop goes on with the
                    // remaining ports. Cancellation is rethrown at both levels.
                    foreach (var port in ports.Where(IsEspPort))
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Exchange blocks on serial reads, so it runs on the thread pool. A
                            // reply that Parse rejects is skipped quietly rather than counted as a
                            // failure.
                            var device = Parse(await Task.Run(() => Exchange(port.Port, new { cmd = "status" }, "status", token), token), port.Port);
                            if (device is not null) result.Add(device);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { usbFailed = true; }
                    }
                }
                finally { UsbLock.Release(); }
            }
            catch (OperationCanceledException) { throw; }
            catch { usbFailed = true; }
            return result;
        }
        async Task<List<EspDmxDevice>> Network()
        {
            try { return await DiscoverAsync(token); }
            catch (OperationCanceledException) { throw; }
            catch { netFailed = true; return []; }
        }
        // Both sides run at the same time. Each catches its own non-cancellation errors, so
        // WhenAll only throws on cancellation.
        var results = await Task.WhenAll(Usb(), Network());
        return new(Merge(results.SelectMany(x => x)), usbFailed, netFailed);
    }

    /// <summary>
    /// Network-only scan that needs no service instance. The USB flag is always false, and any
    /// discovery error other than cancellation becomes an empty result with the network flag set.
    /// </summary>
    public static async Task<EspDmxScan> ScanNetworkAsync(CancellationToken token)
    {
        try { return new(Merge(await DiscoverAsync(token)), false, false); }
        catch (OperationCanceledException) { throw; }
        catch { return new([], false, true); }
    }
    private static async Task<List<EspDmxDevice>> DiscoverAsync(CancellationToken token)
    {
        // A DiscoveryAddress that parses replaces per-interface broadcasting with one request to
        // that address, sent from whatever local address the system picks.
        if (IPAddress.TryParse(DiscoveryAddress, out var target)) return await DiscoverOnInterfaceAsync(IPAddress.Any, target, token);
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
        // Select with ToArray starts discovery on every interface at once, so the 1.8-second
        // listening windows overlap instead of adding up.
        var tasks = addresses.Select(async address =>
        {
            var bytes = address.Address.GetAddressBytes();
            var mask = address.IPv4Mask.GetAddressBytes();
            var broadcast = new IPAddress(bytes.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
            return await DiscoverOnInterfaceAsync(address.Address, broadcast, token);
        }).ToArray();
        var results = new List<EspDmxDevice>();
        var successes = 0;
        // The tasks are awaited in order but are all already running. A SocketException on one
        // interface is skipped, while any other exception ends discovery.
        foreach (var task in tasks)
        {
            try { results.AddRange(await task); successes++; }
            catch (OperationCanceledException) { throw; }
            catch (SocketException) { /* Continue with remaining interfaces. */ }
        }
        // It is an error only when every interface failed. Having no usable interfaces at all
        // yields an empty list, not an exception.
        if (tasks.Length > 0 && successes == 0) throw new SocketException();
        return results;
    }

    internal static async Task<List<EspDmxDevice>> DiscoverOnInterfaceAsync(IPAddress localAddress, IPAddress broadcast, CancellationToken token)
    {
        // Binding to the interface's address makes the request leave through that interface. Port
        // 0 picks a free local port.
        using var udp = new UdpClient(new IPEndPoint(localAddress, 0)) { EnableBroadcast = true };
        // The random nonce ties replies to this request, so answers meant for other scans are
        // ignored.
        var nonce = Guid.NewGuid().ToString("N");
        var request = JsonSerializer.SerializeToUtf8Bytes(new { command = "discover", protocol = "mediaboard-dmx", protocol_version = 1, nonce });
        await udp.SendAsync(request, new IPEndPoint(broadcast, DiscoveryPort), token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Replies are collected for 1.8 seconds or until 128 datagrams have arrived, whichever
        // comes first.
        timeout.CancelAfter(1800);
        var result = new List<EspDmxDevice>();
        try
            {
            for (var n = 0; n < 128; n++)
            {
                var response = await udp.ReceiveAsync(timeout.Token);
                // Oversized datagrams, and ones not sent from the discovery port, are skipped but
                // still count toward the 128.
                if (response.Buffer.Length > 2048 || response.RemoteEndPoint.Port != DiscoveryPort) continue;
                try
                {
                    using var doc = JsonDocument.Parse(response.Buffer);
                    var r = doc.RootElement;
                    // Parse receives the sender's address as ip, so reachability uses the address
                    // the reply actually came from, not the reported wifi_ip.
                    if (r.ValueKind == JsonValueKind.Object && Text(r, "nonce") == nonce && Text(r, "command") == "discover") if (Parse(r, ip: response.RemoteEndPoint.Address.ToString()) is { } device) result.Add(device);
                }
                catch (JsonException) { }
                catch (InvalidOperationException) { }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        // When the local timer runs out, collection ends normally and returns what arrived.
        // Cancellation by the caller's token propagates.
        return result;
    }

    /// <summary>
    /// Automatic picks USB when the device has a port and Wi-Fi otherwise, so a device with a USB
    /// port resolves to USB even if Wi-Fi would work. An explicit choice is honoured only if it is
    /// usable. Wi-Fi needs WifiConnected and an IPv4 Ip.
    /// </summary>
    public static EspDmxTransport ResolveTransport(EspDmxDevice device, EspDmxTransport requested)
    {
        if (!device.IsReachable) throw new InvalidOperationException("Device unreachable.");
        var transport = requested == EspDmxTransport.Automatic ? (device.UsbPort.Length > 0 ? EspDmxTransport.Usb : EspDmxTransport.Wifi) : requested;
        if (transport == EspDmxTransport.Usb && device.UsbPort.Length > 0) return transport;
        if (transport == EspDmxTransport.Wifi && device.WifiConnected && IPAddress.TryParse(device.Ip, out var address) && address.AddressFamily == AddressFamily.InterNetwork) return transport;
        throw new InvalidOperationException("Selected connection unavailable.");
    }
    public async Task<EspDmxDevice> LedDiagnosticAsync(
        EspDmxDevice device,
        bool start,
        CancellationToken token,
        EspDmxTransport transport = EspDmxTransport.Automatic)
    {
        // The device must be configurable and advertise LED diagnostic support before any
        // transport is chosen.
        if (!device.Configurable || !device.LedDiagnosticSupported)
            throw new ArgumentException("Diagnostic unavailable.");

        var command = start ? "led_test_start" : "led_test_stop";
        var selected = ResolveTransport(device, transport);
        JsonElement response;

        if (selected == EspDmxTransport.Usb)
        {
            await UsbLock.WaitAsync(token);
            try
            {
                // Under the lock, the port list is fetched again, so a board unplugged since the
                // scan is caught before the port is opened.
                if (!(await _usb.ScanAsync(token))
                    .Any(port => IsEspPort(port) && port.Port == device.UsbPort))
                    throw new IOException("USB unavailable.");

                response = await Task.Run(() =>
                {
                    var current = Parse(
                        Exchange(
                            device.UsbPort,
                            new { cmd = "status" },
                            "status",
                            token),
                        device.UsbPort);

                    // A status exchange confirms that the same device still answers on this port
                    // and still supports the diagnostic. A different board on the same port name
                    // fails here.
                    if (current?.Id != device.Id || !current.LedDiagnosticSupported)
                        throw new IOException("Device changed.");

                    return Exchange(
                        device.UsbPort,
                        new { cmd = command, device_id = device.Id },
                        command,
                        token);
                }, token);
            }
            finally
            {
                UsbLock.Release();
            }
        }
        else
        {
            if (!IPAddress.TryParse(device.Ip, out var address)
                || address.AddressFamily != AddressFamily.InterNetwork)
                throw new IOException("Network address unavailable.");

            // ExchangeLedNetworkAsync matches Wi-Fi replies by nonce and device id.
            response = await ExchangeLedNetworkAsync(device, address, command, token);
        }

        // The acknowledgement is itself a full status reply and is parsed into the updated device.
        // It must keep the same Id and diagnostic support.
        var updated = Parse(response, device.UsbPort, device.Ip);

        if (updated?.Id != device.Id || !updated.LedDiagnosticSupported)
            throw new IOException("Invalid diagnostic response.");

        // Parse sets NetworkReachable false whenever a USB port is passed, so the earlier value is
        // carried over. A Wi-Fi round trip proves reachability and sets it true.
        return updated with
        {
            NetworkReachable = selected == EspDmxTransport.Wifi
                || device.NetworkReachable
        };
    }

    internal static async Task<JsonElement> ExchangeLedNetworkAsync(
        EspDmxDevice device,
        IPAddress address,
        string command,
        CancellationToken token)
    {
        // Only the two LED commands may use this path.
        if (command is not ("led_test_start" or "led_test_stop"))
            throw new ArgumentException("Unsupported network command.");

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Connecting the socket fixes the destination for SendAsync. As with connected UDP sockets
        // in general, it also makes the socket accept datagrams only from that address and port.
        udp.Connect(new IPEndPoint(address, DiscoveryPort));
        var nonce = Guid.NewGuid().ToString("N");
        var request = JsonSerializer.SerializeToUtf8Bytes(new
        {
            command,
            device_id = device.Id,
            protocol = "mediaboard-dmx",
            protocol_version = 1,
            nonce
        });

        await udp.SendAsync(request, token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The acknowledgement gets 3.5 seconds in total, with at most 128 datagrams read.
        timeout.CancelAfter(3500);

        try
        {
            for (var n = 0; n < 128; n++)
            {
                var response = await udp.ReceiveAsync(timeout.Token);
                if (response.Buffer.Length > 2048) continue;

                try
                {
                    using var document = JsonDocument.Parse(response.Buffer);
                    var root = document.RootElement;
                    // A reply must echo this nonce and command and parse as a status of the same
                    // device; anything else is skipped. Parse may return null, which fails the Id
                    // comparison.
                    if (root.ValueKind != JsonValueKind.Object
                        || Text(root, "nonce") != nonce
                        || Text(root, "command") != command
                        || Parse(root)?.Id != device.Id)
                        continue;

                    // A matching reply without ok true ends the exchange with an IOException
                    // instead of waiting for another. Clone keeps the element valid after the
                    // document is disposed.
                    if (!Flag(root, "ok")) throw new IOException("Diagnostic rejected.");
                    return root.Clone();
                }
                catch (JsonException) { }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // When the local timer runs out, this becomes a TimeoutException. Cancellation by the
            // caller still surfaces as cancellation.
            throw new TimeoutException("Diagnostic acknowledgement missing.");
        }

        // Reached only after 128 datagrams within the window with no matching acknowledgement
        // among them.
        throw new IOException("Too many unrelated responses.");
    }

    /// <summary>
    /// Opens the port for a single request and reply. The request is one JSON line. The reply is
    /// the first line starting with '@' whose JSON names the same command and, when requestId is
    /// given, the same request_id. The call blocks, so callers run it on the thread pool under
    /// UsbLock.
    /// </summary>
    private static JsonElement Exchange(string port, object request, string command, CancellationToken token, string? requestId = null)
    {
        using var p = new SerialPort(port, 115200) { DtrEnable = false, RtsEnable = false, ReadTimeout = 100, WriteTimeout = 1000, Encoding = Encoding.UTF8 };
        // Discarding pending input keeps output produced before this request from being matched as
        // its reply.
        p.Open(); p.DiscardInBuffer();
        p.Write(JsonSerializer.Serialize(request) + "\n");
        // The deadline is 30 seconds for timeline_commit and 3.5 seconds otherwise, measured on
        // the monotonic tick counter.
        var until = Environment.TickCount64 + (command == "timeline_commit" ? 30000 : 3500);
        var sb = new StringBuilder();
        while (Environment.TickCount64 < until)
        {
            token.ThrowIfCancellationRequested();
            int ch;
            // The 100 ms read timeout lets the loop check cancellation and the deadline again
            // while the device is silent.
            try { ch = p.ReadChar(); } catch (TimeoutException) { continue; }
            if (ch == '\n')
            {
                var line = sb.ToString(); sb.Clear();
                // Lines without the '@' marker are other device output and are ignored. A trailing
                // carriage return stays in the line but counts as JSON whitespace.
                if (!line.StartsWith('@')) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line[1..]); var r = doc.RootElement;
                    if (r.ValueKind == JsonValueKind.Object && Text(r, "command") == command)
                    {
                        if (requestId is not null && Text(r, "request_id") != requestId) continue;
                        // A matching reply without ok true throws with the device's error text.
                        // Only JsonException is swallowed, so this exception leaves the loop.
                        if (!Flag(r, "ok")) throw new EspDmxCommandException(Text(r, "error"));
                        return r.Clone();
                    }
                }
                catch (JsonException) { }
            }
            else { if (sb.Length >= 8192) throw new IOException("Response too long."); sb.Append((char)ch); }
        }
        // A partial line that reaches 8192 characters aborts earlier with an IOException. Silence
        // until the deadline ends here.
        throw new TimeoutException();
    }

    public async Task SaveAsync(EspDmxDevice device, EspDmxConfiguration configuration, CancellationToken token)
    {
        // Configuration is only ever written over USB, and it must pass IsValid first.
        if (!device.IsReachable || !device.Configurable || device.UsbPort.Length == 0 || !IsValid(configuration)) throw new ArgumentException("Invalid configuration.");
        await UsbLock.WaitAsync(token);
        try
        {
            if (!(await _usb.ScanAsync(token)).Any(p => IsEspPort(p) && p.Port == device.UsbPort)) throw new IOException("USB device unavailable.");
            await Task.Run(() =>
            {
                // The same identity check as in LedDiagnosticAsync, here also requiring that the
                // device is still configurable.
                var current = Parse(Exchange(device.UsbPort, new { cmd = "status" }, "status", token), device.UsbPort);
                if (current?.Id != device.Id || !current.Configurable) throw new IOException("Device identity changed.");
                var request = new Dictionary<string, object?> { ["cmd"] = "configure", ["device_id"] = device.Id, ["number"] = configuration.Number, ["name"] = configuration.Name };
                // Wi-Fi fields are sent together or not at all. IsValid guarantees Password is set
                // whenever Ssid is.
                if (configuration.Ssid is not null) { request["ssid"] = configuration.Ssid; request["password"] = configuration.Password; }
                // The reply content is discarded. Exchange throws if the reply is not ok, which is
                // what makes a failed write visible.
                Exchange(device.UsbPort, request, "configure", token);
            }, token);
        }
        finally { UsbLock.Release(); }
    }
    public async Task<JsonElement> TimelineCommandAsync(EspDmxDevice device, string command, Dictionary<string, object?>? fields, CancellationToken token, EspDmxTransport transport = EspDmxTransport.Automatic)
    {
        // Only commands on this fixed list are sent, and only to devices that advertise timeline
        // archive support. Anything else throws NotSupportedException before a transport is
        // chosen.
        if (!device.TimelineArchiveSupported || command is not ("player_groups_get" or "player_groups_begin" or "player_groups_chunk" or "player_groups_abort" or "player_stop_session" or "player_groups_commit" or "timeline_list" or "player_status" or "player_select" or "timeline_begin" or "timeline_chunk" or "timeline_abort" or "player_prepare" or "timeline_commit" or "timeline_delete" or "player_start" or "player_clock" or "player_clear" or "player_pause" or "player_sync" or "player_play" or "player_stop" or "player_seek" or "battery_log_status" or "battery_log_start" or "battery_log_stop" or "battery_log_read")) throw new NotSupportedException();
        var selected = ResolveTransport(device, transport);
        // The caller's fields are copied and then the routing keys are written over them, so
        // fields cannot override cmd, device_id or the nonce.
        var request = fields is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(fields);
        var nonce = Guid.NewGuid().ToString("N");
        request["cmd"] = command; request["device_id"] = device.Id; request["request_id"] = nonce; request["protocol"] = "mediaboard-dmx"; request["protocol_version"] = 1; request["nonce"] = nonce;
        // Every timeline reply must parse as a full status of the same device. An identity
        // mismatch raises an IOException, and a refusal raises an EspDmxCommandException.
        void Verify(JsonElement r)
        {
            if (Parse(r)?.Id != device.Id) throw new IOException("Device identity changed.");
            if (!Flag(r, "ok")) throw new EspDmxCommandException(Text(r, "error"));
        }
        if (selected == EspDmxTransport.Usb)
        {
            await UsbLock.WaitAsync(token);
            try
            {
                if (!(await _usb.ScanAsync(token)).Any(p => IsEspPort(p) && p.Port == device.UsbPort)) throw new IOException("USB unavailable.");
                return await Task.Run(() =>
                {
                    // Up to three serial attempts: timeouts on the first two are swallowed and
                    // retried, and the third propagates. Device errors and identity failures are
                    // not retried.
                    for (var attempt = 0; ; attempt++)
                        try
                        {
                            var reply = Exchange(device.UsbPort, request, command, token, nonce);
                            Verify(reply);
                            return reply;
                        }
                        catch (TimeoutException) when (attempt < 2) { }
                }, token);
            }
            finally { UsbLock.Release(); }
        }
        // This is the Wi-Fi path; ResolveTransport has already made sure Ip parses as IPv4.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Connect(IPAddress.Parse(device.Ip), DiscoveryPort);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request);
        // Requests of 1200 bytes or more are refused before sending. The reply limit below is
        // larger, at 8192 bytes.
        if (bytes.Length >= 1200) throw new InvalidDataException("Request too large.");
        // Each of the three attempts resends the same bytes with the same nonce. It then opens a
        // fresh window of 2 seconds, or 30 seconds for timeline_commit.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await udp.SendAsync(bytes, token);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(command == "timeline_commit" ? 30000 : 2000);
            try
            {
                for (var n = 0; n < 128; n++)
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    if (result.Buffer.Length > 8192) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(result.Buffer);
                        var r = doc.RootElement;
                        // A reply must echo the nonce as both nonce and request_id and name the
                        // same command. Unrelated or malformed datagrams are skipped, within the
                        // 128-datagram limit.
                        if (r.ValueKind != JsonValueKind.Object || Text(r, "nonce") != nonce || Text(r, "request_id") != nonce || Text(r, "command") != command) continue;
                        Verify(r); return r.Clone();
                    }
                    catch (JsonException) { }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        // Reached after three windows without a matching reply, or after 128 unrelated datagrams
        // in each window.
        throw new TimeoutException("Timeline acknowledgement missing.");
    }
}
