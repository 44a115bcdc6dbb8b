/*
 * Shows typed messages for a number of seconds (default 3), held in an observable collection.
 */
using System.Collections.ObjectModel;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

public interface IToastService
{
    void Show(string message, ToastType type = ToastType.Info, int durationSeconds = 3);
    ObservableCollection<ToastNotification> ActiveToasts { get; }
}
