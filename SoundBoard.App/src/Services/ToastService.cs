/*
 * Shows short-lived notifications. Show builds a ToastNotification, and on the UI dispatcher adds
 * it to ActiveToasts, waits durationSeconds and removes that same instance. Toasts therefore
 * overlap freely and each leaves on its own timer. Without a running Application nothing is shown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

/// <summary>Lists each toast in <see cref="ActiveToasts"/> for its duration, on the UI thread.</summary>
public class ToastService : IToastService
{
    public ObservableCollection<ToastNotification> ActiveToasts { get; } = [];

    public void Show(string message, ToastType type = ToastType.Info, int durationSeconds = 3)
    {
        var toast = new ToastNotification(message, type, durationSeconds);
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            ActiveToasts.Add(toast);
            await Task.Delay(TimeSpan.FromSeconds(durationSeconds));
            ActiveToasts.Remove(toast);
        });
    }
}
