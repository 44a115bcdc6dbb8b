using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Models;

namespace SoundBoard.App.ViewModels;

/// <summary>
/// One row of the "now playing" list. Position and duration are relative to the button's segment.
/// A row marked as fading out stays listed until <see cref="FadingOutUntilUtc"/>.
/// </summary>
public sealed class ActiveMediaItemViewModel : ObservableObject
{
    private double _positionSeconds;
    private double _durationSeconds;
    private bool _isFadingOut;

    public ActiveMediaItemViewModel(MediaButton button, long clickSequence)
    {
        Button = button;
        ClickSequence = clickSequence;
    }

    public MediaButton Button { get; }
    public long ClickSequence { get; }
    public MediaType MediaType => Button.MediaType;
    public double PositionSeconds { get => _positionSeconds; set => SetProperty(ref _positionSeconds, value); }
    public double DurationSeconds { get => _durationSeconds; set => SetProperty(ref _durationSeconds, value); }
    public bool IsDraggingSeek { get; set; }
    public bool IsFadingOut { get => _isFadingOut; private set => SetProperty(ref _isFadingOut, value); }
    public DateTime? FadingOutUntilUtc { get; private set; }

    public void MarkFadingOut(TimeSpan retain)
    {
        FadingOutUntilUtc = DateTime.UtcNow + retain;
        IsFadingOut = true;
    }
}
