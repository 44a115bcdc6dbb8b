/*
 * Describes one timeline row, either a fixture with a DMX address and mode or a group, together
 * with its segments. A fixture joins a group through GroupId, and SetInheritedGroup exposes that
 * group's segments for display beside its own. Label, margin and channel-range properties are
 * derived from these fields and are raised when the fields they depend on change.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed class DmxTimelineTrack : ObservableObject
{
    private bool _isExpanded = true;
    private double _insertionOffset = -10;
    private string _name = DesktopText.Get("UI_Fixture_2ab25f10");
    private string _profileName = "";
    private int _address = 1;
    private DmxModeDraft _mode = new();
    private bool _isFixtureSelected;
    private DmxTimelineTrack _inheritedGroup;
    private bool _isGroupDropTarget;
    public Guid Id { get; set; }
    public ObservableCollection<DmxTimelineSegment> Segments { get; set; } = [];
    public bool IsGroup { get; set; }
    [JsonIgnore]
    public bool IsFixtureSelected { get => _isFixtureSelected; set => SetProperty(ref _isFixtureSelected, value); }
    [JsonIgnore]
    public IEnumerable<DmxTimelineSegment> InheritedSegments => _inheritedGroup?.Segments ?? [];
    public void SetInheritedGroup(DmxTimelineTrack group) { _inheritedGroup = group; OnPropertyChanged(nameof(InheritedSegments)); }
    [JsonIgnore]
    public bool CanDuplicate => !IsGroup;
    [JsonIgnore]
    public string DuplicateLabel => DesktopText.Get(IsGroup ? "Dmx_DuplicateGroup" : "Dmx_DuplicateFixture");
    [JsonIgnore]
    public bool IsGroupDropTarget { get => _isGroupDropTarget; set => SetProperty(ref _isGroupDropTarget, value); }
    [JsonIgnore]
    public string DeleteLabel => DesktopText.Get(IsGroup ? "Dmx_DeleteGroup" : "UI_Delete_fixture_557f7f40");
    private Guid? _groupId;
    public Guid? GroupId
    {
        get => _groupId;
        // Sets CanInherit on every value in the existing segments to whether the track now has a
        // group, and shifts the header indent.
        set { if (SetProperty(ref _groupId, value)) { OnPropertyChanged(nameof(HeaderMargin)); foreach (var segmentValue in Segments.SelectMany(s => s.Values)) segmentValue.CanInherit = value is not null; } }
    }
    [JsonIgnore]
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    /// <summary>
    /// Grouped tracks are indented to 26 instead of 10.
    /// </summary>
    [JsonIgnore]
    public Thickness HeaderMargin => new(GroupId is null ? 10 : 26, 8, 4, 8);
    [JsonIgnore]
    public double InsertionOffset { get => _insertionOffset; set => SetProperty(ref _insertionOffset, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string ProfileName { get => _profileName; set => SetProperty(ref _profileName, value); }
    public int Address { get => _address; set { if (SetProperty(ref _address, value)) OnPropertyChanged(nameof(Channels)); } }
    /// <summary>
    /// Raises Channels even when the same mode is assigned again.
    /// </summary>
    public DmxModeDraft Mode { get => _mode; set { SetProperty(ref _mode, value); OnPropertyChanged(nameof(Channels)); } }
    [JsonIgnore]
    public string Channels => IsGroup ? DesktopText.Get("Dmx_Group") : $"{Address:000} - {Address + Mode.Channels.Count - 1:000}";
}
