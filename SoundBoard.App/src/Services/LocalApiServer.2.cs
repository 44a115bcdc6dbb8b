/*
 * Hosts a small JSON HTTP API with Kestrel on one IPv4 address and port, and routes /api/v1 paths
 * to delegates supplied by the caller. Start and stop are serialized by one semaphore and share
 * _host, which holds a host only once it has started. Each request first passes a filter on Host
 * and Origin. The handler then parses the path, checks the method and body, and calls a gateway.
 * Commands take a second semaphore without waiting, so only one runs at a time while reads run in
 * parallel.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SoundBoard.App.Services;

/// <summary>
/// Status becomes the HTTP status code and Body is written as JSON by Reply.
/// </summary>
public sealed record LocalApiReply(int Status, object Body);

public sealed class LocalApiServer
{
    /// <summary>
    /// Null while stopped; assigned only after Kestrel has started, and swapped back to null by
    /// StopCoreAsync.
    /// </summary>
    private WebApplication? _host;
    /// <summary>
    /// Held for the length of a state-changing command; a second command arriving meanwhile gets
    /// 409 instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Serializes StartAsync and StopAsync so the _host check and its assignment cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    /// <summary>
    /// Loopback-only overload with no DMX sync or playback gateways, so a sync route answers 503
    /// and a command with a body answers 400.
    /// </summary>
    public async Task StartAsync(int port, Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway)
        => await StartAsync("127.0.0.1", port, gateway);

    public static bool TryParseBindAddress(string? value, out IPAddress address)
    {
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Trim().Split('.');
        // The per-part checks run before IPAddress.TryParse because that parser also accepts
        // shorter or non-decimal forms.
        if (parts.Length != 4 || parts.Any(part => part.Length == 0 || part.Length > 1 && part[0] == '0' || part.Any(c => c is < '0' or > '9') || !byte.TryParse(part, out _)))
            return false;
        if (!IPAddress.TryParse(value.Trim(), out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = parsed.GetAddressBytes();
        if (bytes[0] == 0 || bytes[0] >= 224) return false;
        address = parsed;
        return true;
    }

    public async Task StartAsync(string bindAddress, int port,
        Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway,
        Func<Guid, DmxSyncRequest, CancellationToken, Task<LocalApiReply>>? syncGateway = null,
        Func<string, Guid?, PlaybackRequest?, CancellationToken, Task<LocalApiReply>>? playbackGateway = null)
    {
        // Validation happens before taking the lifecycle lock, so a bad address throws without
        // waiting on a stop in progress.
        if (!TryParseBindAddress(bindAddress, out var address))
            throw new ArgumentException(DesktopText.Get("UI_Enter_a_specific_IPv4_address_0a8e5d1b"), nameof(bindAddress));
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StartCoreAsync(address, port, gateway, syncGateway, playbackGateway).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    private async Task StartCoreAsync(IPAddress address, int port,
        Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway,
        Func<Guid, DmxSyncRequest, CancellationToken, Task<LocalApiReply>>? syncGateway,
        Func<string, Guid?, PlaybackRequest?, CancellationToken, Task<LocalApiReply>>? playbackGateway)
    {
        // Ports below 1024 are refused, and so is a second start while _host is set.
        if (port is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        if (_host is not null) throw new InvalidOperationException(DesktopText.Get("UI_Server_already_running_c93f77ea"));

        // Empty Args keeps command-line values out of the host configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Services.AddCors(options => options.AddPolicy("LocalDevelopers", policy =>
            policy.SetIsOriginAllowed(origin => IsLocalOrigin(origin, address)).WithMethods("GET", "POST").AllowAnyHeader()));
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            options.Limits.MaxRequestBodySize = 1024; // Bounded POST DMX lock JSON.
            options.Limits.MaxConcurrentConnections = 32; // Command permits bound actual fan-out.
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5);
            // Exact IPv4 selection avoids wildcard exposure and dual-stack rejection.
            options.Listen(address, port);
        });
        var host = builder.Build();
        // Runs before CORS and routing, so a rejected request gets 403 without touching any
        // gateway.
        host.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            var origin = context.Request.Headers.Origin.ToString();
            // The Host header must be the bound address literal and port, so "localhost:port" is
            // refused even on 127.0.0.1. A missing Origin, as from non-browser clients, is
            // allowed.
            var localClient = context.Request.Host.Host == address.ToString()
                && context.Request.Host.Port == port
                && (origin.Length == 0 || IsLocalOrigin(origin, address));
            if (!localClient)
            {
                await Reply(context, new(403, new { error = "local_clients_only" }));
                return;
            }
            await next();
        });
        host.UseCors("LocalDevelopers");
        host.Run(async context =>
        {
            // A path such as "/api/v1/buttons/{guid}/play" trims to five parts, with the action at
            // index 4 and the id at index 3.
            var parts = context.Request.Path.Value?.Trim('/').Split('/') ?? [];
            string? action = null;
            Guid? id = null;
            DmxSyncRequest? sync = null;
            PlaybackRequest? playback = null;
            // The execution route is tested on its own, before the chain below; its length of 4
            // matches none of that chain's branches, so its action stands.
            if (parts.Length == 4 && parts[0] == "api" && parts[1] == "v1" && parts[2] == "executions")
            {
                if (!Guid.TryParse(parts[3], out var executionId) || executionId == Guid.Empty)
                {
                    await Reply(context, new(400, new { error = "invalid_execution_id" }));
                    return;
                }
                action = "execution";
                id = executionId;
            }
            if (parts.Length == 6 && parts[0] == "api" && parts[1] == "v1" &&
                parts[2] == "buttons" && parts[4] == "dmx" && parts[5] == "sync")
            {
                if (!Guid.TryParse(parts[3], out var syncId) || syncId == Guid.Empty)
                {
                    await Reply(context, new(400, new { error = "invalid_button_id" }));
                    return;
                }
                action = "dmx-sync";
                id = syncId;
            }
            else if (parts.Length == 3 && parts[0] == "api" && parts[1] == "v1" &&
                     parts[2] is "buttons" or "status")
                action = parts[2];
            else if (parts.Length == 5 && parts[0] == "api" && parts[1] == "v1" &&
                     parts[2] == "buttons" && parts[4] is "play" or "stop" or "restart" or "pause" or "resume")
            {
                action = parts[4];
                if (!Guid.TryParse(parts[3], out var commandId) || commandId == Guid.Empty)
                {
                    await Reply(context, new(400, new { error = "invalid_button_id" }));
                    return;
                }
                id = commandId;
            }
            if (action is null) await Reply(context, new(404, new { error = "not_found" }));
            else
            {
                // A route is a POST command only when it carries an id and is not an execution
                // lookup; status, buttons and execution are GETs.
                var command = id is not null && action != "execution";
                if (context.Request.Method != (command ? "POST" : "GET"))
                {
                    context.Response.Headers.Allow = command ? "POST" : "GET";
                    await Reply(context, new(405, new { error = "method_not_allowed" }));
                    return;
                }
                if (action == "dmx-sync")
                {
                    // Bind the authority surface completely before dispatch.
                    if (!context.Request.HasJsonContentType())
                    {
                        await Reply(context, new(415, new { error = "json_required" }));
                        return;
                    }
                    // A body over the 1024-byte Kestrel limit surfaces as BadHttpRequestException,
                    // whose status code is passed back to the client.
                    try { sync = await context.Request.ReadFromJsonAsync<DmxSyncRequest>(context.RequestAborted); }
                    catch (System.Text.Json.JsonException) { await Reply(context, new(400, new { error = "invalid_dmx_sync" })); return; }
                    catch (BadHttpRequestException ex) { await Reply(context, new(ex.StatusCode, new { error = "invalid_request_body" })); return; }
                    if (sync?.IsValid != true)
                    {
                        await Reply(context, new(400, new { error = "invalid_dmx_sync" }));
                        return;
                    }
                }
                else if (context.Request.ContentLength > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding"))
                {
                    if (!command || playbackGateway is null)
                    {
                        await Reply(context, new(400, new { error = "body_not_expected" }));
                        return;
                    }
                    if (!context.Request.HasJsonContentType())
                    {
                        await Reply(context, new(415, new { error = "json_required" }));
                        return;
                    }
                    try { playback = await context.Request.ReadFromJsonAsync<PlaybackRequest>(context.RequestAborted); }
                    catch (System.Text.Json.JsonException) { await Reply(context, new(400, new { error = "invalid_playback_request" })); return; }
                    catch (BadHttpRequestException ex) { await Reply(context, new(ex.StatusCode, new { error = "invalid_request_body" })); return; }
                    if (playback?.IsValid != true)
                    {
                        await Reply(context, new(400, new { error = "invalid_playback_request" }));
                        return;
                    }
                }
                // A zero timeout makes WaitAsync return false at once when another command holds
                // the permit.
                if (command && !await _commands.WaitAsync(0, context.RequestAborted))
                {
                    await Reply(context, new(409, new { error = "command_in_progress" }));
                    return;
                }
                try
                {
                    // A parsed sync body goes to syncGateway, or 503 if none was given; otherwise
                    // playbackGateway takes precedence over gateway, and playback may be null when
                    // no body was sent.
                    var reply = sync is null
                        ? playbackGateway is null
                            ? await gateway(action, id, context.RequestAborted)
                            : await playbackGateway(action, id, playback, context.RequestAborted)
                        : syncGateway is null
                            ? new(503, new { error = "dmx_sync_unavailable" })
                            : await syncGateway(id!.Value, sync, context.RequestAborted);
                    await Reply(context, reply);
                }
                catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Local API: {ex}");
                    // A 500 is written only if no response bytes have gone out yet, since the
                    // status cannot change afterwards.
                    if (!context.Response.HasStarted) await Reply(context, new(500, new { error = "command_failed" }));
                }
                finally { if (command) _commands.Release(); }
            }
        });

        // _host is set only after a successful start; a failed start disposes the host and
        // rethrows, so a later start can retry.
        try { await host.StartAsync().ConfigureAwait(false); _host = host; }
        catch
        {
            await host.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static Task Reply(HttpContext context, LocalApiReply reply)
    {
        context.Response.StatusCode = reply.Status;
        // Writing stops if the client aborts the request.
        return context.Response.WriteAsJsonAsync(reply.Body, context.RequestAborted);
    }

    private static bool IsLocalOrigin(string origin, IPAddress address)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        return uri.IsLoopback || string.Equals(uri.Host, address.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    private async Task StopCoreAsync()
    {
        // Clearing _host first means a later start sees no host even if stopping throws.
        var host = Interlocked.Exchange(ref _host, null);
        if (host is null) return;
        // Graceful shutdown gets two seconds; the host is disposed whether or not stopping
        // finishes or fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await host.StopAsync(timeout.Token).ConfigureAwait(false); }
        finally { await host.DisposeAsync().ConfigureAwait(false); }
    }
}
