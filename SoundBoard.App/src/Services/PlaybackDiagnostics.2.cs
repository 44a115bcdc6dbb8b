/*
 * Records a playback problem in a size-capped log file under local application data, then shows it
 * in an error dialog on the UI thread. The lock serializes writers across threads, and any logging
 * failure is swallowed.
 */
using System.IO;

namespace SoundBoard.App.Services;

/// <summary>Logs playback failures and shows them to the user without letting diagnostics break playback.</summary>
internal static class PlaybackDiagnostics
{
    private static readonly object Gate = new();

    public static void Report(string message, Exception? exception = null)
    {
        // Diagnostics failing must never become a playback failure.
        try
        {
            lock (Gate)
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SoundBoard", "logs");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "playback-errors.log");
                // Past 1 MiB the log is renamed to .previous, replacing the older copy, so at most
                // two files exist.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                    File.Move(path, path + ".previous", overwrite: true);
                File.AppendAllText(path,
                    $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}{exception}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Ignored deliberately; see above.
        }

        // The dialog is queued, not awaited, and skipped when no application exists or it is
        // shutting down.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
            dispatcher.BeginInvoke(new Action(() =>
                Helpers.DialogService.Error(message, DesktopText.Get("UI_Playback_error_d6fed302"))));
    }
}
