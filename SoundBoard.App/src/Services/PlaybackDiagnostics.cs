using System.Windows;

namespace SoundBoard.App.Services;

/// <summary>
/// Writes playback failures to a local log on the caller's thread and shows the
/// error to the user on the application's UI thread.
/// </summary>
internal static class PlaybackDiagnostics
{
    private static readonly object Gate = new();

    public static void Report(string message, Exception? exception = null)
    {
        try
        {
            // Gate serializes the rotation and append steps so that concurrent reports do not mix
            // their entries.
            lock (Gate)
            {
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard", "logs");
                Directory.CreateDirectory(directory); var path = Path.Combine(directory, "playback-errors.log");
                // Above 1 MiB the log moves to ".previous" and replaces the older copy, which
                // keeps about two files at most.
                if (File.Exists(path) && new FileInfo(path).Length > 1_048_576) File.Move(path, path + ".previous", true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}{exception}{Environment.NewLine}");
            }
        }
        catch (Exception) { }

        var dispatcher = Application.Current?.Dispatcher;
        // Once shutdown has started, no dialog is queued.
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(() => Helpers.DialogService.Error(message, DesktopText.Get("UI_Playback_error_d6fed302")));
    }
}
