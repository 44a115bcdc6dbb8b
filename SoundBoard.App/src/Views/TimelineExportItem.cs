/*
 * Provides a bindable row for one library entry in the export list. IsSelected raises change
 * notifications through SetProperty, and the dialog listens for them. Name, length, segment count
 * and summary are recomputed from the timeline on each read.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public sealed class TimelineExportItem : ObservableObject
{
    private bool _isSelected;

    public TimelineExportItem(DmxLibraryEntry entry)
    {
        // Setting the field directly means new rows start checked without raising a notification.
        _isSelected = true;
        Entry = entry;
    }

    public DmxLibraryEntry Entry { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string Name => Entry.Timeline.Name;
    /// <summary>
    /// This uses the same rule as the restore dialog: the latest segment end, or 0 when there are
    /// no segments.
    /// </summary>
    public double Duration => Entry.Timeline.Tracks.SelectMany(t => t.Segments).Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
    public int Segments => Entry.Timeline.Tracks.Sum(t => t.Segments.Count);
    public string Summary => DesktopText.Format("UI_0_Duration_1_0_0_0516be34", Name, Duration, Segments);
}
