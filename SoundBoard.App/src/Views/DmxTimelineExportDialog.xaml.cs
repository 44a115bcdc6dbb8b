/*
 * Lets the user pick which DMX library timelines to export. The constructor wraps each entry in a
 * TimelineExportItem and binds the window to itself. It also subscribes to every item's
 * PropertyChanged, so the Export button is enabled only while at least one item is selected.
 * Select all and Clear flip each item's flag, which triggers that refresh. Callers read
 * SelectedEntries once DialogResult is true.
 */
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public partial class DmxTimelineExportDialog : Window
{
    public DmxTimelineExportDialog(IEnumerable<DmxLibraryEntry> entries)
    {
        InitializeComponent();
        Items = entries.Select(e => new TimelineExportItem(e)).ToList();
        DataContext = this;
        foreach (var item in Items) item.PropertyChanged += (_, _) => RefreshExport();
        // Items start selected, so the button starts enabled whenever there is at least one entry
        // and disabled when there are none.
        RefreshExport();
    }
    public List<TimelineExportItem> Items { get; }
    public List<DmxLibraryEntry> SelectedEntries => Items.Where(i => i.IsSelected).Select(i => i.Entry).ToList();
    private void RefreshExport() => ExportButton.IsEnabled = Items.Any(i => i.IsSelected);
    private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var i in Items) i.IsSelected = true; }
    private void Clear_Click(object sender, RoutedEventArgs e) { foreach (var i in Items) i.IsSelected = false; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the button's rule: with nothing selected, it warns and keeps the dialog open
        // instead of closing.
        if (SelectedEntries.Count == 0) { DialogService.Warning(DesktopText.Get("UI_Select_at_least_one_timeline_ec27974f"), DesktopText.Get("UI_Export_timelines_c56ac7e5"), this); return; }
        DialogResult = true;
    }
}
public sealed class TimelineExportItem : ObservableObject
{
    private bool _isSelected = true;
    public TimelineExportItem(DmxLibraryEntry entry) { Entry = entry; }
    public DmxLibraryEntry Entry { get; }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string Name => Entry.Timeline.Name;
    /// <summary>
    /// The latest segment end across all tracks, for example segments 0+4 and 3+5 give 8. With no
    /// segments, DefaultIfEmpty yields 0 so Max does not throw.
    /// </summary>
    public double Duration => Entry.Timeline.Tracks.SelectMany(t => t.Segments).Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
    public int Segments => Entry.Timeline.Tracks.Sum(t => t.Segments.Count);
    public string Summary => DesktopText.Format("UI_0_Duration_1_0_0_0516be34", Name, Duration, Segments);
}
