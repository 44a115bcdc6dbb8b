using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.Models;

/// <summary>
/// One button of a playlist: a media file (or only a DMX timeline, or a link to another playlist)
/// with its timing and display settings. Compared by reference: two instances may share an Id.
/// </summary>
public class MediaButton : ObservableObject
{
    private bool _isPlaying;
    private bool _isPaused;
    private bool _hasBeenPlayed;
    private List<string> _tags = [];

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string? CoverImagePath { get; set; }
    public string? ActionImagePath { get; set; }
    public MediaType MediaType { get; set; }
    public List<MediaType> MediaTypes { get; set; } = [];
    public MediaButtonType ButtonType { get; set; }
    public Guid? TargetPlaylistId { get; set; }
    public bool PlayTargetPlaylist { get; set; }
    public bool ShowTargetPlaylistOnPlay { get; set; }
    public Guid? DmxTimelineId { get; set; }
    public string Notes { get; set; } = "";
    public List<string> Tags { get => _tags; set => SetProperty(ref _tags, value ?? []); }
    public string Color { get; set; } = string.Empty;
    public string? KeyboardShortcut { get; set; }
    public double StartTime { get; set; }
    public double EndTime { get; set; }
    public double FileDurationSeconds { get; set; }
    public double FadeInDuration { get; set; }
    public double FadeOutDuration { get; set; }
    public bool AllowOverlap { get; set; }
    public bool PauseWhenReplaced { get; set; }
    public RepeatedMediaButtonClickAction RepeatedMediaButtonClickAction { get; set; } = RepeatedMediaButtonClickAction.InheritFromPlaylist;
    public bool IsLoopEnabled { get; set; }
    public int SortOrder { get; set; }
    public double ImageStartSeconds { get; set; }
    public double ImageDurationSeconds { get; set; }
    public string? OverlayText { get; set; }
    public double TextStartSeconds { get; set; }
    public double TextDurationSeconds { get; set; }
    /// <summary>An empty slot of a playlist: neither played, printed nor counted toward the plan.</summary>
    public bool IsPlaceholder { get; set; }
    public bool HasBeenPlayed { get => _hasBeenPlayed; set { if (SetProperty(ref _hasBeenPlayed, value)) OnPropertyChanged(nameof(IsPlayedDimmed)); } }

    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? Path.GetFileNameWithoutExtension(FilePath) : Label;
    /// <summary>The media file's name inside the library, the same for every button that uses the file.</summary>
    public string FileKey => Path.GetFileName(FilePath);
    public bool EffectiveAllowOverlap => AllowOverlap;
    public bool EffectiveLoopEnabled => IsLoopEnabled;
    /// <summary>A button with no media that only plays its DMX timeline.</summary>
    public bool IsDmxOnly => ButtonType == MediaButtonType.MediaButton && string.IsNullOrWhiteSpace(FilePath) && DmxTimelineId is not null;
    public bool IsPlayedDimmed => HasBeenPlayed;

    [JsonIgnore] public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }
    [JsonIgnore] public bool IsPaused { get => _isPaused; set => SetProperty(ref _isPaused, value); }
    [JsonIgnore] public bool IsFadingToPause { get; set; }
    [JsonIgnore] public int PauseGeneration { get; set; }
    [JsonIgnore] public bool HasMissingFile { get; set; }
    [JsonIgnore] public MediaExecution? Execution { get; set; }
    [JsonIgnore] public double ActivePlaybackRate { get; set; } = 1;
}
