/*
 * Shows the saved DMX timelines of a library service in a dialog, with search, open, delete,
 * export and import. The constructor restores owner access for the signed-in user first. Reload
 * then builds rows from the library list and the shared-state grants, and FilterEntries narrows
 * those rows by the search text while keeping the current selection. After Open sets the dialog
 * result to true, the caller reads SelectedEntry. Exceptions from the library calls are caught and
 * their message is shown in an error dialog.
 */
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SoundBoard.App.Views;

public partial class DmxLibraryWindow : Window
{
    private readonly DmxLibraryService _library;
    public DmxLibraryEntry? SelectedEntry => (Entries.SelectedItem as TimelineRow)?.Entry;

    public DmxLibraryWindow(DmxLibraryService library)
    {
        // Access is restored only when the main window's view model has an auth user id that
        // parses as a Guid; otherwise this step is skipped silently. It runs before Reload reads
        // the grants.
        if (Application.Current?.MainWindow?.DataContext is MainWindowViewModel main
            && Guid.TryParse(main.AuthUserId, out var userId)) SharedDmxStateStore.RestoreOwnerAccess(library.Root, userId);

        InitializeComponent();
        _library = library;
        Reload();
    }

    /// <summary>
    /// Holds every row. Filtering only swaps ItemsSource, so Reload must rebuild this list after
    /// any library change.
    /// </summary>
    private List<TimelineRow> _rows = [];

    private void Reload()
    {
        // Only grants of kind "timeline" count. A badge on the main view model marks a row as
        // shared but does not block deletion; only a grant with the same id does.
        var grants = SharedDmxStateStore.Load(_library.Root).Where(s => s.Kind == "timeline").ToList();
        var main = Application.Current?.MainWindow?.DataContext as MainWindowViewModel;
        _rows = _library.List().Select(entry =>
        {
            return new TimelineRow(entry)
            {
                IsShared = grants.Any(g => g.Id == entry.Id) || main?.SharedDmxBadges.Contains(("timeline", entry.Id)) == true,
                CanDelete = !grants.Any(g => g.Id == entry.Id)
            };
        }).ToList();
        FilterEntries();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => FilterEntries();

    private void FilterEntries()
    {
        // Returns early if the named controls do not exist yet, for example when TextChanged fires
        // before they are created.
        if (Entries is null || EmptyMessage is null) return;
        var selectedId = SelectedEntry?.Id;
        var query = SearchInput.Text.Trim();
        var filtered = _rows.Where(row => query.Length == 0 || row.Entry.Timeline.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        Entries.ItemsSource = filtered;
        // Reselects the previous entry by id. If the filter hides that entry, the selection ends
        // up null.
        Entries.SelectedItem = filtered.FirstOrDefault(row => selectedId.HasValue && row.Entry.Id == selectedId.Value);
        DesktopText.Set(EmptyMessage, "Text", DesktopText.Get(query.Length == 0 ? "UI_No_saved_timelines_382f950f" : "Dmx_NoMatchingTimelines"));
    }

    public sealed record TimelineRow(DmxLibraryEntry Entry)
    {
        public string LastSaved => Entry.LastSavedUtc is { } saved ? DesktopText.Format("Dmx_LastSaved", saved.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)) : DesktopText.Get("Dmx_LastSavedUnknown");
        public bool IsShared { get; init; }
        public bool CanDelete { get; init; } = true;
        public string Summary
        {
            get
            {
                var segments = Entry.Timeline.Tracks.SelectMany(t => t.Segments).ToList();
                // The duration is the latest segment end across all tracks. For example, segments
                // at 0+4 and 10+2.5 give 12.5; with no segments it is 0.
                double duration = segments.Count == 0 ? 0 : segments.Max(s => s.Start + s.Duration);
                return DesktopText.Concat(DesktopText.Format("UI_0_0_s_1_tracks_941f8c23",
                    duration, Entry.Timeline.Tracks.Count, segments.Count),
                    Entry.Timeline.Loop ? DesktopText.Get("UI_Loop_98b7e34b") : "");
            }
        }
    }

    private void Entries_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        OpenButton.IsEnabled = SelectedEntry != null;
        // Open needs only a selection, while Delete also requires CanDelete, which is false for
        // granted timelines.
        DeleteButton.IsEnabled = Entries.SelectedItem is TimelineRow row && row.CanDelete;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEntry != null) DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEntry is not { } entry) return;
        var main = Application.Current?.MainWindow?.DataContext as MainWindowViewModel;
        // The shared-edit check runs before the confirmation. Without a main view model, the
        // dialog goes straight to the confirmation.
        if (main != null && !main.AllowSharedTimelineEdit(entry.Id, true)) return;
        // The confirmation defaults to No, so only an explicit Yes deletes.
        if (new AppDialog(DesktopText.Get("UI_Delete_this_timeline_from_the_0eb8e1d5"), DesktopText.Get("UI_Delete_timeline_c8817f2a"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) { Owner = this }.ShowDialog() != true)
            return;
        try
        {
            _library.Delete(entry.Id);
            Reload();
        }
        catch (Exception ex)
        {
            new AppDialog(ex.Message, DesktopText.Get("UI_Cannot_delete_timeline_1ffa75e3"), MessageBoxButton.OK, MessageBoxImage.Error) { Owner = this }.ShowDialog();
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The picker is given the full library list, not the filtered rows.
            var picker = new DmxTimelineExportDialog(_library.List()) { Owner = this };
            if (picker.ShowDialog() != true) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = DesktopText.Get("UI_Media_Board_backup_sboard_sboard_eed6a28c"),
                DefaultExt = ".sboard",
                FileName = "timelines.sboard"
            };
            if (dialog.ShowDialog(this) != true) return;
            // The picked entries are captured from the library and then written by the static
            // archive writer.
            DmxLibraryService.ExportArchive(dialog.FileName, _library.CaptureSelected(picker.SelectedEntries));
        }
        catch (Exception ex) { new AppDialog(ex.Message, DesktopText.Get("UI_Cannot_export_timeline_9d086d4d"), icon: MessageBoxImage.Error) { Owner = this }.ShowDialog(); }
    }

    /// <summary>
    /// Restores the timelines (and the profiles they need) of an exported .sboard; the user picks
    /// which copy stays when a timeline already exists.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = DesktopText.Get("Sboard_Files") + "|*.sboard", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Resolve is passed as the callback for conflicting timelines. If reading or merging
            // throws, the list is not reloaded.
            _library.Merge(DmxLibraryService.ReadArchive(dialog.FileName), DmxTimelineRestoreDialog.Resolve);
            Reload();
        }
        catch (Exception ex) { new AppDialog(ex.Message, DesktopText.Get("DMX_TimelineImportFailed"), icon: MessageBoxImage.Error) { Owner = this }.ShowDialog(); }
    }
}
