using Microsoft.AspNetCore.Builder;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Auth;
using SoundBoard.Auth;
using SoundBoard.Stubs.AuthServer;

namespace SoundBoard.Tests;

public class AccountTests
{
    [Fact]
    public void TheSessionIsSavedAndReadBackAndTheMachineIdStaysTheSame()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new AuthSessionStore(folder);
        store.Save(new AuthSessionData
        {
            AccessToken = "access", RefreshToken = "refresh", User = new AuthUser { Id = "u1", Email = "ann@example.com" },
            Entitlements = ["dmx"], SignedEntitlements = new SignedEntitlements { Payload = "p", Signature = "s" }
        });

        var loaded = new AuthSessionStore(folder).Load();

        Assert.Equal(("access", "refresh", "ann@example.com", "p", "s"), (loaded?.AccessToken, loaded?.RefreshToken, loaded?.User?.Email, loaded?.SignedEntitlements?.Payload, loaded?.SignedEntitlements?.Signature));
        Assert.Equal(["dmx"], loaded!.Entitlements);
        Assert.Matches("^[0-9a-f]{32}$", store.MachineId);
        Assert.Equal(store.MachineId, new AuthSessionStore(folder).MachineId);
        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task TheServerRefusalReachesTheSignInText()
    {
        await using var server = await StartServerAsync();
        using var client = new AuthApiClient(new AuthClientOptions { ApiBaseUrl = server.Urls.First() });

        var result = await client.LoginAsync("ann@example.com", "secret", "machine-1");

        Assert.False(result.IsSuccess);
        Assert.Equal(RefusingAuthServer.RefusalMessage, DesktopErrors.Translate(result.ErrorMessage!));
    }

    private static async Task<WebApplication> StartServerAsync()
    {
        var server = RefusingAuthServer.Create("http://127.0.0.1:0");
        await server.StartAsync();
        return server;
    }
}
