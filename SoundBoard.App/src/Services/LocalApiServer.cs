/*
 * Hosts a small HTTP API with Kestrel, bound to one IPv4 address and port, that turns request
 * paths into calls on delegates supplied by the caller. StartAsync validates the address, then
 * builds the host: a middleware that rejects requests whose Host header differs from the bound
 * address, CORS, and one terminal handler. The terminal handler parses the path, checks the HTTP
 * method and any JSON body, and then calls the sync, playback or plain gateway. One semaphore lets
 * only one command run at a time and answers others with 409. A second semaphore serializes
 * starting and stopping, and _host holds the running instance between them.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SoundBoard.App.Services;

/// <summary>Runs the minimal local HTTP API.</summary>
public sealed class LocalApiServer
{
    /// <summary>
    /// Set only after the host has started successfully, and cleared by StopCoreAsync, so it is
    /// non-null exactly while a server is running.
    /// </summary>
    private WebApplication? _host;
    /// <summary>
    /// Held for the whole time a POST command runs; it is tried without waiting, so a concurrent
    /// command is refused rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Serializes StartAsync and StopAsync so the _host check and assignment cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    /// <summary>
    /// Convenience overload that binds to the IPv4 loopback address with no DMX sync or playback
    /// gateway, so every request goes to the plain gateway.
    /// </summary>
    public async Task StartAsync(int port, Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway)
        => await StartAsync("127.0.0.1", port, gateway, (Func<Guid, DmxSyncRequest, CancellationToken, Task<LocalApiReply>>?)null, (Func<string, Guid?, PlaybackRequest?, CancellationToken, Task<LocalApiReply>>?)null);

    public static bool TryParseBindAddress(string? value, out IPAddress address)
    {
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var octets = value.Trim().Split('.');
        if (octets.Length != 4 || octets.Any(part =>
            part.Length is < 1 or > 3
            || part.Length > 1 && part[0] == '0'
            || part.Any(c => c is < '0' or > '9')
            || !byte.TryParse(part, out _))) return false;

        if (!IPAddress.TryParse(value.Trim(), out var parsed)
            || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;

        var bytes = parsed.GetAddressBytes();
        if (bytes[0] == 0 || bytes[0] >= 224) return false;

        address = parsed;
        return true;
    }

    public async Task StartAsync(string bindAddress, int port, Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway, Func<Guid, DmxSyncRequest, CancellationToken, Task<LocalApiReply>>? syncGateway = null, Func<string, Guid?, PlaybackRequest?, CancellationToken, Task<LocalApiReply>>? playbackGateway = null)
    {
        if (!TryParseBindAddress(bindAddress, out var address))
            throw new ArgumentException(DesktopText.Get("UI_Enter_a_specific_IPv4_address_0a8e5d1b"), nameof(bindAddress));
        // Validation runs before the lock, so a bad address throws without waiting on a stop or
        // start in progress.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StartCoreAsync(address, port, gateway, syncGateway, playbackGateway).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task StartCoreAsync(IPAddress address, int port, Func<string, Guid?, CancellationToken, Task<LocalApiReply>> gateway, Func<Guid, DmxSyncRequest, CancellationToken, Task<LocalApiReply>>? syncGateway, Func<string, Guid?, PlaybackRequest?, CancellationToken, Task<LocalApiReply>>? playbackGateway)
    {
        // Ports below 1024 are refused.
        if (port is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        if (_host != null) throw new InvalidOperationException(DesktopText.Get("UI_Server_already_running_c93f77ea"));
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Services.AddCors(options => options.AddPolicy("LocalDevelopers", policy =>
            policy.AllowAnyOrigin().WithMethods("GET", "POST").AllowAnyHeader()));
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            // A body over 1024 bytes fails while it is being read with BadHttpRequestException,
            // whose status code is passed back to the client by the handlers below.
            options.Limits.MaxRequestBodySize = 1024;
            options.Limits.MaxConcurrentConnections = 32;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5);
            options.Listen(address, port);
        });
        var host = builder.Build();
        // Runs before CORS and routing, so every response, including 403s, carries no-store and
        // nosniff.
        host.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            if (context.Request.Host.Host != address.ToString() || context.Request.Host.Port != port)
            {
                await Reply(context, new LocalApiReply(403, new { error = "local_clients_only" }));
                return;
            }
            await next();
        });
        host.UseCors("LocalDevelopers");
        host.Run(async context =>
        {
            // Outer slashes are trimmed, so "/api/v1/status/" splits into ["api", "v1", "status"].
            var parts = context.Request.Path.Value?.Trim('/').Split('/') ?? [];
            string? action = null;
            Guid? id = null;
            DmxSyncRequest? sync = null;
            PlaybackRequest? playback = null;
            // GET /api/v1/executions/{id} carries an id but is not treated as a command, see the
            // command flag below.
            if (parts is ["api", "v1", "executions", var execution])
            {
                if (!Guid.TryParse(execution, out var executionId) || executionId == Guid.Empty)
                {
                    await Reply(context, new LocalApiReply(400, new { error = "invalid_execution_id" }));
                    return;
                }
                action = "execution";
                id = executionId;
            }
            if (parts is ["api", "v1", "buttons", var syncId, "dmx", "sync"])
            {
                if (!Guid.TryParse(syncId, out var syncButtonId) || syncButtonId == Guid.Empty)
                {
                    await Reply(context, new LocalApiReply(400, new { error = "invalid_button_id" }));
                    return;
                }
                action = "dmx-sync";
                id = syncButtonId;
            }
            // A three-segment path gives the action "buttons" or "status" with no id; a button
            // path with a verb gives that verb as the action and requires a non-empty GUID.
            if (parts is ["api", "v1", "buttons" or "status"]) action = parts[2];
            else if (parts is ["api", "v1", "buttons", var buttonId, "play" or "stop" or "restart" or "pause" or "resume"])
            {
                action = parts[4];
                if (!Guid.TryParse(buttonId, out var exactId) || exactId == Guid.Empty)
                {
                    await Reply(context, new LocalApiReply(400, new { error = "invalid_button_id" }));
                    return;
                }
                id = exactId;
            }
            if (action == null)
            {
                await Reply(context, new LocalApiReply(404, new { error = "not_found" }));
                return;
            }
            // Requests with an id are POST commands, meaning button verbs and dmx-sync; listing,
            // status and execution lookups are GET. A wrong method gets 405 with an Allow header.
            var command = id != null && action != "execution";
            if (context.Request.Method != (command ? "POST" : "GET"))
            {
                context.Response.Headers.Allow = command ? "POST" : "GET";
                await Reply(context, new LocalApiReply(405, new { error = "method_not_allowed" }));
                return;
            }
            // dmx-sync always needs a JSON body that deserializes and reports IsValid; a null body
            // from a JSON "null" fails the same check.
            if (action == "dmx-sync")
            {
                if (!context.Request.HasJsonContentType())
                {
                    await Reply(context, new LocalApiReply(415, new { error = "json_required" }));
                    return;
                }
                try { sync = await context.Request.ReadFromJsonAsync<DmxSyncRequest>(context.RequestAborted); }
                catch (JsonException) { await Reply(context, new LocalApiReply(400, new { error = "invalid_dmx_sync" })); return; }
                catch (BadHttpRequestException ex) { await Reply(context, new LocalApiReply(ex.StatusCode, new { error = "invalid_request_body" })); return; }
                if (sync?.IsValid != true) { await Reply(context, new LocalApiReply(400, new { error = "invalid_dmx_sync" })); return; }
            }
            else if ((context.Request.ContentLength is > 0) || context.Request.Headers.ContainsKey("Transfer-Encoding"))
            {
                if (!command || playbackGateway == null) { await Reply(context, new LocalApiReply(400, new { error = "body_not_expected" })); return; }
                if (!context.Request.HasJsonContentType())
                {
                    await Reply(context, new LocalApiReply(415, new { error = "json_required" }));
                    return;
                }
                try
                {
                    playback = await context.Request.ReadFromJsonAsync<PlaybackRequest>(context.RequestAborted);
                }
                catch (JsonException)
                {
                    await Reply(context, new LocalApiReply(400, new { error = "invalid_playback_request" }));
                    return;
                }
                catch (BadHttpRequestException ex)
                {
                    await Reply(context, new LocalApiReply(ex.StatusCode, new { error = "invalid_request_body" }));
                    return;
                }
                if (playback?.IsValid != true)
                {
                    await Reply(context, new LocalApiReply(400, new { error = "invalid_playback_request" }));
                    return;
                }
            }
            // A zero timeout returns false at once while another command holds the semaphore.
            if (command && !await _commands.WaitAsync(0, context.RequestAborted))
            {
                await Reply(context, new LocalApiReply(409, new { error = "command_in_progress" }));
                return;
            }
            try
            {
                try
                {
                    LocalApiReply result;
                    // sync is non-null only on the dmx-sync route, so id is set there; other
                    // requests go to the playback gateway when one was supplied, with playback
                    // null if no body was sent, and otherwise to the plain gateway.
                    if (sync != null)
                        result = syncGateway == null ? new LocalApiReply(503, new { error = "dmx_sync_unavailable" }) : await syncGateway(id!.Value, sync, context.RequestAborted);
                    else result = playbackGateway != null
                            ? await playbackGateway(action, id, playback, context.RequestAborted)
                            : await gateway(action, id, context.RequestAborted);
                    await Reply(context, result);
                }
                catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("Local API: " + ex);
                    // A 500 body can be written only if the gateway's reply has not already begun
                    // streaming.
                    if (!context.Response.HasStarted)
                        await Reply(context, new LocalApiReply(500, new { error = "command_failed" }));
                }
            }
            finally
            {
                // Released only on the path that acquired it.
                if (command) _commands.Release();
            }
        });
        try
        {
            // _host is assigned only after a successful start; on failure the built host is
            // disposed and the exception rethrown, leaving the server stopped.
            await host.StartAsync(default).ConfigureAwait(false);
            _host = host;
        }
        catch
        {
            await host.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Sets the status before writing, because WriteAsJsonAsync starts the response.
    /// </summary>
    private static Task Reply(HttpContext context, LocalApiReply reply)
    {
        context.Response.StatusCode = reply.Status;
        return context.Response.WriteAsJsonAsync(reply.Body, context.RequestAborted);
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    private async Task StopCoreAsync()
    {
        // Taking and clearing _host in one step makes a second stop return straight away.
        var host = Interlocked.Exchange(ref _host, null);
        if (host == null) return;
        // Graceful shutdown gets two seconds, and the host is disposed even if StopAsync throws or
        // times out.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await host.StopAsync(timeout.Token).ConfigureAwait(false); }
        finally { await host.DisposeAsync().ConfigureAwait(false); }
    }
}
