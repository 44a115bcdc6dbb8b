/*
 * Lets the user choose which library timelines to export. Each entry is wrapped in a
 * TimelineExportItem that starts selected, and the window binds to itself. Every selection change
 * on any item re-runs RefreshExport, which enables the export button only while something is
 * checked. Select all and Clear set every item, so each item fires that same handler. Export
 * closes the dialog with a true result only when the selection is non-empty, and the caller then
 * reads SelectedEntries.
 */
using SoundBoard.App.Services;
using System.Windows;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Helpers;

namespace SoundBoard.App.Views;

public partial class DmxTimelineExportDialog : Window
{
    public List<TimelineExportItem> Items { get; }
    /// <summary>
    /// This list is rebuilt on every read, in Items order, so it always reflects the current check
    /// state.
    /// </summary>
    public List<DmxLibraryEntry> SelectedEntries => Items.Where(i => i.IsSelected).Select(i => i.Entry).ToList();

    public DmxTimelineExportDialog(IEnumerable<DmxLibraryEntry> entries)
    {
        // This must run before RefreshExport, because ExportButton only exists once the XAML has
        // loaded.
        InitializeComponent();
        Items = entries.Select(e => new TimelineExportItem(e)).ToList();
        DataContext = this;
        foreach (var item in Items)
            item.PropertyChanged += (_, _) => RefreshExport();
        // Subscriptions only react to later changes, so the initial button state is set here. With
        // no entries, the button starts disabled.
        RefreshExport();
    }

    private void RefreshExport() => ExportButton.IsEnabled = Items.Any(i => i.IsSelected);
    private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var item in Items) item.IsSelected = true; }
    private void Clear_Click(object sender, RoutedEventArgs e) { foreach (var item in Items) item.IsSelected = false; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // This repeats RefreshExport's check, so a true result is never set with an empty
        // selection.
        if (SelectedEntries.Count == 0)
        {
            DialogService.Warning(DesktopText.Get("UI_Select_at_least_one_timeline_ec27974f"), DesktopText.Get("UI_Export_timelines_c56ac7e5"), this);
            return;
        }
        DialogResult = true;
    }
}
