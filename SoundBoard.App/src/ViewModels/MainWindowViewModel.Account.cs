using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Auth;
using SoundBoard.App.Views;
using SoundBoard.Auth;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>The limits the profile shows, each with its guest value.</summary>
    private static readonly Dictionary<string, int> GuestLimits = new() { ["maxButtons"] = GuestMaxButtons, ["maxPlaylists"] = 3, ["maxDmxButtons"] = 1 };
    private IServiceProvider _accountServices = null!;

    private IAuthSessionStore SessionStore => _accountServices.GetRequiredService<IAuthSessionStore>();

    /// <summary>The signed-in session; null for a guest.</summary>
    public AuthSessionData? AuthSession { get; private set; }

    public IReadOnlyList<AuthLimitViewModel> AuthLimits => [.. GuestLimits.Select(limit =>
        new AuthLimitViewModel(limit.Key, GetEffectiveLimit(limit.Key, limit.Value)) { Current = GetCurrentLimitUsage(limit.Key) })];

    public ICommand OpenAccountCommand => new RelayCommand(() =>
    {
        IsAccountPanelOpen = false;
        if (AuthSession != null)
        {
            new ProfileWindow(this) { Owner = Application.Current.MainWindow }.ShowDialog();
            return;
        }
        var login = ActivatorUtilities.CreateInstance<LoginWindow>(_accountServices);
        login.Owner = Application.Current.MainWindow;
        if (login.ShowDialog() == true && login.AuthResult != null) SetSession(ToSession(login.AuthResult));
    });

    public ICommand SignOutCommand => new RelayCommand(() => SetSession(null));

    /// <summary>Opens the plan page; no page is known until the setting names one.</summary>
    public ICommand UpgradeCommand => new RelayCommand(
        () => Process.Start(new ProcessStartInfo(AppSettings.UpgradeUrl) { UseShellExecute = true }),
        () => !string.IsNullOrWhiteSpace(AppSettings.UpgradeUrl));

    /// <summary>
    /// Takes the account services and quietly restores the saved session: the server confirms it,
    /// else a refreshed one replaces it; when the server cannot confirm it, it stays only with a
    /// licence grant that verifies for this machine.
    /// </summary>
    public async Task StartAccountAsync(IServiceProvider services)
    {
        _accountServices = services;
        var session = SessionStore.Load();
        if (session != null)
        {
            var auth = services.GetRequiredService<IAuthService>();
            var usage = new AuthUsageSnapshot { MediaButtons = GetCurrentLimitUsage("maxButtons"), Playlists = GetCurrentLimitUsage("maxPlaylists"), DmxButtons = GetCurrentLimitUsage(DmxButtonAccess.LimitKey) };
            var profile = await auth.GetProfileAsync(session.AccessToken, SessionStore.MachineId, usage);
            if (profile.IsSuccess)
            {
                session.User = profile.User;
                session.Entitlements = [.. profile.Entitlements];
                session.SignedEntitlements = profile.SignedEntitlements;
            }
            else if (profile.IsUnauthorized)
                session = ToSession(await auth.RefreshAsync(session.RefreshToken ?? "", SessionStore.MachineId, usage));
            else if (!EntitlementGrantVerifier.TryVerify(session.SignedEntitlements, SessionStore.MachineId, out _))
                session = null;
        }
        SetSession(session);
    }

    private static AuthSessionData? ToSession(AuthResult result) => result.IsSuccess
        ? new AuthSessionData { AccessToken = result.AccessToken!, RefreshToken = result.RefreshToken, User = result.User, Entitlements = [.. result.Entitlements], SignedEntitlements = result.SignedEntitlements }
        : null;

    /// <summary>
    /// Saves or clears the session, fills the settings' user, takes the plan limits from a grant that
    /// verifies and starts the cloud work for that user.
    /// </summary>
    private void SetSession(AuthSessionData? session)
    {
        if (session != null) SessionStore.Save(session);
        else SessionStore.Clear();
        AuthSession = session;
        AppSettings.AuthUserId = session?.User?.Id;
        AppSettings.AuthUserEmail = session?.User?.Email;
        _accountServices.GetRequiredService<ISettingsService>().Save(AppSettings);
        _planLimits.Clear();
        if (session != null && EntitlementGrantVerifier.TryVerify(session.SignedEntitlements, SessionStore.MachineId, out var grant))
            foreach (var (name, limit) in grant!.Limits) _planLimits[name] = limit;
        InitializeCloud();
    }
}
