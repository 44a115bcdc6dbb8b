/*
 * Event handlers that route preview, waveform, profile and timeline-pan events to the window's own
 * routines.
 */
using System.ComponentModel;
using System.Windows;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public partial class DmxEditorWindow
{
    private void Preview_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Waveform zoom tracks the preview scale at 40 pixels per second per unit, so Scale 1.5
        // gives 60.
        if (e.PropertyName == nameof(DmxEditorPreview.Scale))
        {
            ReferenceWaveform.PixelsPerSecond = 40.0 * Preview.Scale;
        }
    }

    private void Waveform_ClearRequested(object? sender, EventArgs e)
    {
        ClearWaveform();
    }

    private void Preview_SelectedTrackChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other preview property change is ignored here.
        if (e.PropertyName == nameof(DmxEditorPreview.SelectedTrack))
        {
            LoadFixtureSelection();
        }
    }

    private void Profiles_Reload(object sender, RoutedEventArgs e)
    {
        LoadProfiles();
    }

    private void TimelinePan_Cancel(object? sender, EventArgs e)
    {
        EndTimelinePan();
    }

    /// <summary>
    /// Pairs the source window with the dragged tracks.
    /// </summary>
    private sealed record FixtureDragPayload(DmxEditorWindow Owner, DmxTimelineTrack[] Tracks);
}
