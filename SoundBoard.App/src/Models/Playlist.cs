using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoundBoard.App.Models;

/// <summary>
/// A named list of buttons with its playback options. Compared by reference. ButtonIds follows
/// the order of Buttons.
/// </summary>
public class Playlist : ObservableObject
{
    private string _name = string.Empty;
    private bool _dimPlayedButtons;
    private ObservableCollection<MediaButton> _buttons = [];
    private PlaylistSharingState? _sharing;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public PlaybackMode PlaybackMode { get; set; }
    public bool IsLoopEnabled { get; set; }
    public string? IdleImagePath { get; set; }
    public bool IsMixOnTransitionEnabled { get; set; }
    public RepeatedMediaButtonClickAction RepeatedMediaButtonClickAction { get; set; } = RepeatedMediaButtonClickAction.Restart;
    public bool IsAutoAdvanceEnabled { get; set; }
    public bool DimPlayedButtons { get => _dimPlayedButtons; set => SetProperty(ref _dimPlayedButtons, value); }
    public bool SavePlayedButtonsOnDisk { get; set; }
    public double CrossfadeDuration { get; set; }
    public int SortOrder { get; set; }
    public int CurrentIndex { get; set; }
    public ObservableCollection<MediaButton> Buttons { get => _buttons; set => SetProperty(ref _buttons, value ?? []); }
    public List<Guid> ButtonIds { get; set; } = [];
    public PlaylistSharingState? Sharing { get => _sharing; set => SetProperty(ref _sharing, value); }
    public PlaylistProvenance? Provenance { get; set; }

    public override string ToString() => Name;
}

/// <summary>Where a received copy of a playlist came from: its owner and the server it was shared on.</summary>
public sealed record PlaylistProvenance(Guid OwnerId, string? Server);
