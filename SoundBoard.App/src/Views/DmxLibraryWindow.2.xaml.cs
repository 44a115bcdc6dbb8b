/*
 * Lists the timelines held by a DMX library service, marks which are shared and which may be
 * deleted, and lets the user open, export or delete one. Rows are built in Reload from the library
 * list plus shared-state grants and the main window's badges. Opening only sets DialogResult, so
 * the caller reads SelectedEntry after the window closes.
 */
using SoundBoard.App.Services;
using System.Windows;

namespace SoundBoard.App.Views;

public partial class DmxLibraryWindow : Window
{
    private readonly DmxLibraryService _library;
    public DmxLibraryWindow(DmxLibraryService library)
    {
        // Owner access is restored only when the main window's view model exists and its
        // AuthUserId parses as a Guid; otherwise this step is skipped.
        if (System.Windows.Application.Current?.MainWindow?.DataContext is SoundBoard.App.ViewModels.MainWindowViewModel app &&
            Guid.TryParse(app.AuthUserId, out var ownerId))
        {
            SharedDmxStateStore.RestoreOwnerAccess(library.Root, ownerId);
        }
        // Reload must follow InitializeComponent because it assigns the named Entries list
        // control.
        InitializeComponent(); _library = library; Reload();
    }
    private void Reload()
    {
        // Grants are loaded once per reload and filtered to the "timeline" kind, so the per-row
        // checks below run against this list.
        var grants = SharedDmxStateStore.Load(_library.Root).Where(s => s.Kind == "timeline").ToList();
        var main = System.Windows.Application.Current?.MainWindow?.DataContext as SoundBoard.App.ViewModels.MainWindowViewModel;
        Entries.ItemsSource = _library.List().Select(entry =>
        {
            var row = new TimelineRow(entry)
            {
                IsShared = grants.Any(g => g.Id == entry.Id) || main?.SharedDmxBadges.Contains(("timeline", entry.Id)) == true,
                CanDelete = !grants.Any(g => g.Id == entry.Id)
            };
            return row;
        }).ToList();
    }
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new DmxTimelineExportDialog(_library.List()) { Owner = this };
            // Cancelling either this dialog or the save dialog returns before anything is written.
            if (dialog.ShowDialog() != true) return;
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Filter = DesktopText.Get("UI_Media_Board_backup_sboard_sboard_eed6a28c"),
                DefaultExt = ".sboard",
                FileName = "timelines.sboard"
            };
            if (save.ShowDialog(this) != true) return;
            DmxLibraryService.ExportArchive(save.FileName, _library.CaptureSelected(dialog.SelectedEntries));
        }
        catch (Exception ex)
        {
            _ = new AppDialog(ex.Message, DesktopText.Get("UI_Cannot_export_timeline_9d086d4d"), MessageBoxButton.OK, MessageBoxImage.Error) { Owner = this }.ShowDialog();
        }
    }
    public DmxLibraryEntry? SelectedEntry => (Entries.SelectedItem as TimelineRow)?.Entry;
    public sealed record TimelineRow(DmxLibraryEntry Entry)
    {
        public bool IsShared { get; init; }
        /// <summary>
        /// Defaults to true, so a row made without setting it can be deleted.
        /// </summary>
        public bool CanDelete { get; init; } = true;
        /// <summary>
        /// Duration is the latest segment end over all tracks: segments 0+4 and 3+5 give 8; with no
        /// segments it is 0, since Max would throw.
        /// </summary>
        public string Summary { get { var segments = Entry.Timeline.Tracks.SelectMany(t => t.Segments).ToList(); var duration = segments.Count == 0 ? 0 : segments.Max(s => s.Start + s.Duration); return DesktopText.Concat(DesktopText.Format("UI_0_0_s_1_tracks_941f8c23", duration, Entry.Timeline.Tracks.Count, segments.Count), Entry.Timeline.Loop ? DesktopText.Get("UI_Loop_98b7e34b") : ""); } }
    }
    private void Entries_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { OpenButton.IsEnabled = SelectedEntry != null; DeleteButton.IsEnabled = Entries.SelectedItem is TimelineRow row && row.CanDelete; }
    private void Open_Click(object sender, RoutedEventArgs e) { if (SelectedEntry != null) { DialogResult = true; } }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        if (entry is null) { return; }
        // With no main view model this permission check is skipped.
        if (System.Windows.Application.Current?.MainWindow?.DataContext is SoundBoard.App.ViewModels.MainWindowViewModel app && !app.AllowSharedTimelineEdit(entry.Id, request: true)) { return; }
        if (new AppDialog(DesktopText.Get("UI_Delete_this_timeline_from_the_0eb8e1d5"), DesktopText.Get("UI_Delete_timeline_c8817f2a"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) { Owner = this }.ShowDialog() != true) { return; }
        // Reload refreshes the list after a successful delete; any failure is shown instead.
        try { _library.Delete(entry.Id); Reload(); } catch (Exception ex) { _ = new AppDialog(ex.Message, DesktopText.Get("UI_Cannot_delete_timeline_1ffa75e3"), MessageBoxButton.OK, MessageBoxImage.Error) { Owner = this }.ShowDialog(); }
    }
}
