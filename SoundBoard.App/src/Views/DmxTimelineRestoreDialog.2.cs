/*
 * Builds descriptive text for timeline conflicts and asks the user which copy to keep. Describe
 * sums up one entry as its name, its length and its segment count. Resolve shows both
 * descriptions, the current one and then the imported one, in a two-button dialog. The result is
 * mapped to a DmxTimelineConflictChoice.
 */
using System.Linq;
using System.Windows;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public static class DmxTimelineRestoreDialog
{
    public static string Describe(DmxLibraryEntry entry)
    {
        var segments = entry.Timeline.Tracks.SelectMany(t => t.Segments).ToList();
        // The length is the latest segment end across all tracks. For example, segments (Start 0,
        // Duration 5) and (Start 3, Duration 10) end at 5 and 13, giving 13. DefaultIfEmpty yields
        // 0 for a timeline with no segments instead of letting Max throw.
        double duration = segments.Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        return DesktopText.Format("UI_Name_0_Duration_1_0_98dc93d3", entry.Timeline.Name, duration, segments.Count);
    }

    /// <summary>
    /// This runs through the application dispatcher, so it works when called off the UI thread. No
    /// is passed as the default result, and any result other than Yes maps to KeepCurrent.
    /// </summary>
    public static DmxTimelineConflictChoice Resolve(DmxTimelineConflict conflict) => Application.Current.Dispatcher.Invoke(() =>
        SoundBoard.App.Helpers.DialogService.ShowCustom(
            DesktopText.Concat(DesktopText.Concat(DesktopText.Concat(DesktopText.Get("UI_A_timeline_already_exists_in_0f94d443"), Describe(conflict.Current)), DesktopText.Get("UI_IMPORTED_COPY_595a4cfc")), Describe(conflict.Incoming)),
            DesktopText.Get("UI_Timeline_conflict_382d2281"),
            System.Windows.MessageBoxImage.Question,
            new[]
            {
                new AppDialogButton(DesktopText.Get("UI_Keep_current_1c215e3e"), System.Windows.MessageBoxResult.No, false, false, true, true),
                new AppDialogButton(DesktopText.Get("UI_Overwrite_b24963ea"), System.Windows.MessageBoxResult.Yes, true, true, false, false)
            },
            System.Windows.MessageBoxResult.No,
            null) == System.Windows.MessageBoxResult.Yes ? DmxTimelineConflictChoice.Overwrite : DmxTimelineConflictChoice.KeepCurrent);
}
