/*
 * Asks the user whether an imported timeline should replace one that already exists. Describe
 * builds a line with an entry's name, duration and segment count. Resolve shows the current and
 * incoming descriptions in a two-button dialog and maps the answer to a conflict choice.
 */
using System.Windows;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public static class DmxTimelineRestoreDialog
{
    public static string Describe(DmxLibraryEntry entry)
    {
        var segments = entry.Timeline.Tracks.SelectMany(t => t.Segments).ToList();
        // Duration is the latest segment end, or 0 when the timeline has no segments.
        var duration = segments.Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        return DesktopText.Format("UI_Name_0_Duration_1_0_98dc93d3", entry.Timeline.Name, duration, segments.Count);
    }
    public static DmxTimelineConflictChoice Resolve(DmxTimelineConflict conflict)
    {
        // Invoke runs the dialog on the UI thread and blocks the caller until it closes, so
        // Resolve can be called from a worker thread.
        return Application.Current.Dispatcher.Invoke(() =>
        {
            var message = DesktopText.Concat(DesktopText.Concat(DesktopText.Concat(DesktopText.Get("UI_A_timeline_already_exists_in_0f94d443"), Describe(conflict.Current)), DesktopText.Get("UI_IMPORTED_COPY_595a4cfc")), Describe(conflict.Incoming));
            var result = DialogService.ShowCustom(
                message,
                DesktopText.Get("UI_Timeline_conflict_382d2281"),
                MessageBoxImage.Question,
                new[]
                {
                    new AppDialogButton(DesktopText.Get("UI_Keep_current_1c215e3e"), MessageBoxResult.No, false, false, true, true),
                    new AppDialogButton(DesktopText.Get("UI_Overwrite_b24963ea"), MessageBoxResult.Yes, true, true, false, false)
                },
                MessageBoxResult.No);
            // Any result other than Yes, including the No default, keeps the current timeline.
            return result == MessageBoxResult.Yes
                ? DmxTimelineConflictChoice.Overwrite
                : DmxTimelineConflictChoice.KeepCurrent;
        });
    }
}
