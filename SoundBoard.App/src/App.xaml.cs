/*
 * Starts the program and shuts it down. A second copy only warns and exits. Otherwise the first
 * copy loads settings and language, shows a splash while it builds the service container, loads
 * playlists, starts the account and the local API, and then shows the main window. On exit it
 * stops the local API, saves the shared settings instance and disposes the container. The settings
 * are loaded before the container is built because that same object is registered and later saved.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Auth;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.App.Views;
using SoundBoard.Auth;

namespace SoundBoard.App;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole run so that another start finds it taken; it is released in OnExit.
    /// </summary>
    private SingleInstanceGuard? _instanceGuard;

    /// <summary>The program's services, built at start before any window that needs them.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Because this handler is async void, a failure after any await lands in the catch below
    /// rather than in WPF's caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instanceGuard = new SingleInstanceGuard("SoundBoard.App.SingleInstance");
        // When another process holds the guard, this returns before any service exists, so
        // Services stays null and OnExit skips the save.
        if (!_instanceGuard.Acquired)
        {
            DialogService.Warning(DesktopText.Get("App_AlreadyRunning"), DesktopText.Get("UI_Media_Board_1a0a7e09"));
            Shutdown();
            return;
        }

        StartupWindow? splash = null;
        try
        {
            // The language is applied before the splash is created so that its first text already
            // shows in the chosen language.
            var settingsService = new SettingsService();
            var settings = settingsService.Load();
            DesktopLocalization.Instance.ApplyLanguage(settings.Language);
            splash = new StartupWindow();
            splash.Show();
            await splash.ReportAsync(DesktopText.Get("UI_Starting_82b93630"), 10, true);

            var services = new ServiceCollection();
            services.AddSingleton(settings);
            services.AddSingleton<ISettingsService>(settingsService);
            services.AddSingleton<IPlaylistsService, PlaylistsService>();
            services.AddSingleton<IMediaLibraryService, MediaLibraryService>();
            // This is a factory, so the library root is read only when the service is first
            // resolved, after the media library service exists.
            services.AddSingleton(provider => new DmxLibraryService(provider.GetRequiredService<IMediaLibraryService>().GetLibraryRoot()));
            services.AddSingleton<IAudioService, AudioService>();
            services.AddSingleton<IVideoService, VideoService>();
            services.AddSingleton<ISecondaryWindowService, SecondaryWindowService>();
            services.AddSingleton<IMediaService, MediaService>();
            services.AddSingleton<IToastService, ToastService>();
            services.AddSingleton<IKeyboardShortcutService, KeyboardShortcutService>();
            // One client object is registered under both auth interfaces, so they share its state.
            // Its server comes from the settings as loaded at start.
            var authClient = new AuthApiClient(new AuthClientOptions { ApiBaseUrl = settings.AuthApiBaseUrl });
            services.AddSingleton<IAuthService>(authClient);
            services.AddSingleton<IGoogleAuthService>(authClient);
            services.AddSingleton<IAuthSessionStore, AuthSessionStore>();
            services.AddSingleton<GoogleDesktopSignIn>();
            services.AddSingleton<ICloudSyncService, CloudSyncService>();
            // The editor's own board list, which also measures clocks and reads archives ahead of playback.
            services.AddSingleton(new EspNetworkMonitor(EspDmxDeviceService.ScanNetworkAsync, preparationService: new EspDmxDeviceService()));
            // Must be set before anything below resolves services. OnExit takes a non-null value
            // to mean startup got this far.
            Services = services.BuildServiceProvider();

            await splash.ReportAsync(DesktopText.Get("UI_Playlists_dcd0a4d2"), 50, true);
            var playlists = await StartupPlaylistLoader.LoadAsync(Services.GetRequiredService<IPlaylistsService>());
            // The playlists are passed by hand, and the container fills the other constructor
            // parameters.
            var viewModel = ActivatorUtilities.CreateInstance<MainWindowViewModel>(Services, playlists);
            // The account and the local API are awaited in turn so that both are running before
            // the window appears.
            await viewModel.StartAccountAsync(Services);
            await viewModel.StartLocalApiAsync();
            var mainWindow = ActivatorUtilities.CreateInstance<MainWindow>(Services, viewModel);
            // The splash was the first window, so WPF made it MainWindow; windows and dialogs look
            // up the real one.
            MainWindow = mainWindow;
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            // Any startup failure ends the program with exit code 1 after telling the user.
            DialogService.Error(ex.Message, DesktopText.Get("App_StartFailed"));
            Shutdown(1);
        }
        finally
        {
            // Runs on success and on failure alike, so the splash never outlives startup.
            if (splash != null)
            {
                splash.InitializationFinished = true;
                splash.Close();
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null when startup stopped before the container was built; then there is nothing to stop
        // or save.
        if (Services != null)
        {
            (MainWindow?.DataContext as MainWindowViewModel)?.StopLocalApiAsync().Wait();
            // Writes the same AppSettings instance registered at start, so changes made to it
            // during the run are kept.
            Services.GetRequiredService<ISettingsService>().Save(Services.GetRequiredService<Models.AppSettings>());
            // Disposing the container stops and releases the players and the other services it made.
            (Services as IDisposable)?.Dispose();
        }
        // The guard is released only after the settings are saved.
        _instanceGuard?.Dispose();
        base.OnExit(e);
    }
}
