/*
 * Checks the account layer: the session store's round trip and machine id, the sign-in client
 * against a server that refuses, and the main window's start-up when a saved session cannot be
 * confirmed. StartServerAsync starts that server on a free port and can record each query string,
 * so a test can check what usage the client reported. The last test gives the view model a full
 * guest-sized playlist and a grant that nobody signed. It then asserts the account falls back to
 * guest limits whether the server answers or has been stopped.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Auth;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;
using SoundBoard.Stubs.AuthServer;

namespace SoundBoard.Tests;

public class AccountTests
{
    [Fact]
    public void TheSessionIsSavedAndReadBackAndTheMachineIdStaysTheSame()
    {
        // Each store gets its own temp folder, so saved sessions and machine ids do not carry over
        // between tests.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new AuthSessionStore(folder);
        store.Save(new AuthSessionData
        {
            AccessToken = "access", RefreshToken = "refresh", User = new AuthUser { Id = "u1", Email = "ann@example.com" },
            Entitlements = ["dmx"], SignedEntitlements = new SignedEntitlements { Payload = "p", Signature = "s" }
        });

        // Reading through a fresh store on the same folder checks what was written to disk, not
        // what the first instance holds.
        var loaded = new AuthSessionStore(folder).Load();

        Assert.Equal(("access", "refresh", "ann@example.com", "p", "s"), (loaded?.AccessToken, loaded?.RefreshToken, loaded?.User?.Email, loaded?.SignedEntitlements?.Payload, loaded?.SignedEntitlements?.Signature));
        Assert.Equal(["dmx"], loaded!.Entitlements);
        // The machine id is 32 lowercase hex characters and a fresh store on the same folder gives
        // the same id, so it is kept with the folder rather than made per instance.
        Assert.Matches("^[0-9a-f]{32}$", store.MachineId);
        Assert.Equal(store.MachineId, new AuthSessionStore(folder).MachineId);
        // After Clear, Load finds nothing, which is the state the guest fallback test expects
        // after a refused session.
        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task TheServerRefusalReachesTheSignInText()
    {
        // Its first URL carries the port the OS picked for port 0.
        await using var server = await StartServerAsync();
        using var client = new AuthApiClient(new AuthClientOptions { ApiBaseUrl = server.Urls.First() });

        var result = await client.LoginAsync("ann@example.com", "secret", "machine-1");

        Assert.False(result.IsSuccess);
        // Translate must pass the server's own refusal text through unchanged, so the user sees
        // exactly what the server said.
        Assert.Equal(RefusingAuthServer.RefusalMessage, DesktopErrors.Translate(result.ErrorMessage!));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ASavedSessionTheServerRefusesOrCannotConfirmWithoutAValidGrantEndsAsGuest(bool serverUp)
    {
        // Gets filled only while the server is up; a stopped server records nothing.
        var queries = new List<string>();
        await using var server = await StartServerAsync(queries);
        // With serverUp false the server is stopped before the view model starts, so one test
        // covers both a refused session and an unreachable server.
        if (!serverUp) await server.StopAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new AuthSessionStore(folder);
        // A grant that lifts the button limit, signed by no one.
        var forged = EntitlementGrantVerifier.SerializePayload(new EntitlementDocument { MachineId = store.MachineId, ExpiresAtUtc = DateTime.UtcNow.AddDays(1), Limits = { ["maxButtons"] = 0 } });
        store.Save(new AuthSessionData
        {
            AccessToken = "access", RefreshToken = "refresh", User = new AuthUser { Id = Guid.NewGuid().ToString(), Email = "ann@example.com" },
            SignedEntitlements = new SignedEntitlements { Payload = EntitlementGrantVerifier.Base64UrlEncode(forged), Signature = EntitlementGrantVerifier.Base64UrlEncode(new byte[256]) }
        });
        var settings = new SettingsService(folder);
        // Exactly GuestMaxButtons buttons, one of them linked to a DMX timeline, so after the
        // fallback the guest limit is already full and DMX usage is 1.
        var buttons = Enumerable.Range(0, MainWindowViewModel.GuestMaxButtons).Select(i => new MediaButton { Label = $"{i}", FilePath = $"{i}.mp3", DmxTimelineId = i == 0 ? Guid.NewGuid() : null });
        // AuthUserId starts set so the test can see it cleared, and every service shares the temp
        // folder with the session store.
        var vm = new MainWindowViewModel([new Playlist { Name = "Show", Buttons = [.. buttons] }], new AppSettings { AuthUserId = "signed-in" }, new PlaylistsService(folder),
            Fake<IMediaService>.Create().Service, Fake<IAudioService>.Create().Service, new MediaLibraryService(folder), new KeyboardShortcutService(), Fake<IToastService>.Create().Service);

        // StartAccountAsync takes the auth client, session store and settings from this provider,
        // and the client points at the running or stopped server.
        await vm.StartAccountAsync(new ServiceCollection()
            .AddSingleton<IAuthService>(new AuthApiClient(new AuthClientOptions { ApiBaseUrl = server.Urls.First() }))
            .AddSingleton<IAuthSessionStore>(store).AddSingleton<ISettingsService>(settings).BuildServiceProvider());

        // Without a verifiable grant the live session, the stored copy and the saved user id are
        // all dropped.
        Assert.Null(vm.AuthSession);
        Assert.Null(store.Load());
        Assert.Null(settings.Load().AuthUserId);
        var limit = vm.AuthLimits.Single(l => l.Name == "maxButtons");
        Assert.Equal((MainWindowViewModel.GuestMaxButtons, MainWindowViewModel.GuestMaxButtons), (limit.Current, limit.Maximum));
        // One more button would go past the effective guest limit, so adding another is blocked.
        Assert.True(vm.GetCurrentLimitUsage("maxButtons") + 1 > vm.GetEffectiveLimit("maxButtons", MainWindowViewModel.GuestMaxButtons));
        Assert.Equal(1, vm.AuthLimits.Single(l => l.Name == DmxButtonAccess.LimitKey).Current);
        // When the server is reachable the client reports one DMX button in the query. When it is
        // stopped, no query is recorded.
        Assert.Equal(serverUp, queries.Any(query => query.Contains("&dmxButtons=1&")));
    }

    /// <summary>
    /// The middleware records each request's query string, or an empty string when there is none,
    /// before passing the request on.
    /// </summary>
    private static async Task<WebApplication> StartServerAsync(List<string>? queries = null)
    {
        var server = RefusingAuthServer.Create("http://127.0.0.1:0");
        server.Use((context, next) => { queries?.Add(context.Request.QueryString.Value ?? ""); return next(context); });
        await server.StartAsync();
        return server;
    }
}
