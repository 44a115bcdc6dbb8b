using System.Windows;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    private readonly Dictionary<Guid, MediaExecution> _executions = [];
    private bool _localApiClosing;
    private bool _playbackApiBusy;
    private PlaybackRequest? _pendingPlaybackOptions;

    public LocalApiSettingsViewModel LocalApi { get; } = new();
    public bool IsDraggingButton { get; set; }

    /// <summary>Starts the local API at program start when the settings turn it on.</summary>
    public Task StartLocalApiAsync()
    {
        LocalApi.Enabled = AppSettings.LocalApiEnabled;
        LocalApi.IpAddress = AppSettings.LocalApiIpAddress;
        LocalApi.Port = AppSettings.LocalApiPort;
        return LocalApi.Enabled ? ApplyLocalApiAsync() : Task.CompletedTask;
    }

    /// <summary>Restarts or stops the local API as the settings say, and keeps the settings once applied.</summary>
    public async Task ApplyLocalApiAsync()
    {
        if (!await LocalApi.ApplyAsync((action, id, token) => HandleOnUiThread(action, id, null, token), SynchronizeDmxOnUiThread, HandleOnUiThread)) return;
        AppSettings.LocalApiEnabled = LocalApi.Enabled;
        AppSettings.LocalApiIpAddress = LocalApi.IpAddress;
        AppSettings.LocalApiPort = LocalApi.Port;
    }

    public Task StopLocalApiAsync()
    {
        _localApiClosing = true;
        return LocalApi.StopAsync();
    }

    private Task<LocalApiReply> HandleOnUiThread(string action, Guid? id, PlaybackRequest? request, CancellationToken token) =>
        OnUiThread(() => HandleLocalApiCommandAsync(action, id, request, token));

    private Task<LocalApiReply> SynchronizeDmxOnUiThread(Guid buttonId, DmxSyncRequest request, CancellationToken token) =>
        OnUiThread(() => Task.FromResult(SynchronizeDmx(buttonId, request)));

    /// <summary>Requests arrive on server threads; the view model belongs to the UI thread.</summary>
    private static Task<LocalApiReply> OnUiThread(Func<Task<LocalApiReply>> call) => Application.Current.Dispatcher.InvokeAsync(call).Task.Unwrap();

    /// <summary>Moves the DMX timeline of a button to the position its media reports.</summary>
    public LocalApiReply SynchronizeDmx(Guid buttonId, DmxSyncRequest request) =>
        Playlists.SelectMany(p => p.Buttons).FirstOrDefault(b => b.Id == buttonId) is { } button
            ? _dmxButtonPlayback.Synchronize(button, request) : new LocalApiReply(404, new { error = "button_not_found" });

    /// <summary>Keeps every run the API has seen, so a finished or replaced one can still be looked up.</summary>
    private void RefreshExecutions()
    {
        foreach (var run in Playlists.SelectMany(p => p.Buttons).Select(b => b.Execution).OfType<MediaExecution>())
            _executions.TryAdd(run.ExecutionId, run);
    }
}
