/*
 * Backs a DMX lighting timeline editor: fixture and group tracks, their timed segments, the
 * multi-segment selection, and the zoom and playhead geometry used to draw them. The selected
 * segment's name, start and duration are edited through separate buffer properties, and most
 * commands first call CommitPendingSegment so unsaved buffer edits are validated and applied, or
 * the command is refused. Group tracks lend segments to their member fixtures. Whenever Tracks
 * changes, every track's property and segment events are rewired, and the group-derived state and
 * the VisibleTracks order are rebuilt from scratch.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed partial class DmxEditorPreview : ObservableObject
{
    /// <summary>
    /// Percentage zoom: 100 gives Scale 1, which the geometry properties treat as 40 pixels per
    /// second.
    /// </summary>
    private double _zoom = 100;
    private string _name = DesktopText.Get("UI_Untitled_timeline_232237df");
    private string _status = "";
    private DmxTimelineTrack? _selectedTrack;
    private DmxTimelineSegment? _selectedSegment;
    /// <summary>
    /// While true, the SelectedTrack and SelectedSegment setters keep the existing multi-selection
    /// instead of clearing it or jumping to a track's first segment; callers set it inside
    /// try/finally.
    /// </summary>
    private bool _preserveSelection;
    /// <summary>
    /// Start point for shift-range selection in SelectSegment; a range only applies while the
    /// anchor is still on the clicked segment's track.
    /// </summary>
    private DmxTimelineSegment? _selectionAnchor;
    private bool _loop;
    /// <summary>
    /// Edit buffer for the selected segment, together with _segmentStart and _segmentDuration; it
    /// is written to the segment only by ApplySegment.
    /// </summary>
    private string _segmentName = "";
    private double _segmentStart;
    private double _segmentDuration = 2;
    private double _playbackSeconds;
    private double _referenceDuration;
    private double _waveformDuration;
    /// <summary>
    /// Tracks currently subscribed to, so the Tracks change handler can detach exactly these before
    /// reattaching.
    /// </summary>
    private readonly HashSet<DmxTimelineTrack> _observedTracks = new();
    /// <summary>
    /// Maps each subscribed segment to its owning track so GroupSegmentChanged can tell whether the
    /// change came from a group.
    /// </summary>
    private readonly Dictionary<DmxTimelineSegment, DmxTimelineTrack> _observedSegments = new();
    public ObservableCollection<DmxTimelineTrack> Tracks { get; } = new();
    /// <summary>
    /// Display order for the track list: top-level tracks, with each expanded group followed by its
    /// member fixtures; rebuilt by RefreshGroups.
    /// </summary>
    public ObservableCollection<DmxTimelineTrack> VisibleTracks { get; } = new();
    public ObservableCollection<DmxProfileDraft> Profiles { get; } = DmxProfilesPreview.CreateCatalogue();
    public ObservableCollection<DmxChannelSelection> InspectorChannels { get; } = new();
    /// <summary>
    /// Computed on each access by scanning every track's segments, so order follows Tracks and then
    /// each track's segment order.
    /// </summary>
    public IReadOnlyList<DmxTimelineSegment> SelectedSegments => Tracks.SelectMany(t => t.Segments).Where(s => s.IsSelected).ToArray();
    public int SelectionCount => SelectedSegments.Count;
    public string SelectionSummary => SelectionCount > 1 ? DesktopText.Format("UI_0_segments_selected_a3e4b604", SelectionCount) : "";
    public bool IsSingleSelection => SelectionCount <= 1;
    public void RefreshSelectedChannels() => NotifySelection();
    /// <summary>
    /// Rebuilds the inspector channels from the current multi-selection and raises change
    /// notifications for every selection-derived property.
    /// </summary>
    private void NotifySelection()
    {
        // Old channel selections are disposed before being dropped, so they are released instead
        // of being left attached to segments.
        foreach (var channel in InspectorChannels) channel.Dispose();
        InspectorChannels.Clear();
        // On a group track only channels whose function the group supports are shown; on a fixture
        // or with no track, every channel is kept.
        foreach (var channel in DmxChannelSelection.Create(SelectedSegments))
            if (SelectedTrack?.IsGroup != true || SupportedGroupFunctions(SelectedTrack).Contains(channel.Function)) InspectorChannels.Add(channel);
        OnPropertyChanged(nameof(InspectorMode)); OnPropertyChanged(nameof(InspectorValues)); OnPropertyChanged(nameof(IsSingleSelection)); OnPropertyChanged(nameof(SelectedSegments)); OnPropertyChanged(nameof(SelectionCount)); OnPropertyChanged(nameof(SelectionSummary));
    }
    private void ClearSelection()
    {
        foreach (var segment in SelectedSegments) segment.IsSelected = false;
    }
    public bool Loop { get => _loop; set => SetProperty(ref _loop, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    /// <summary>
    /// Switching tracks first commits pending segment edits; if that fails, the change is refused
    /// and PropertyChanged is re-raised so a bound control snaps back. A plain track switch then
    /// selects that track's first segment, or null if it has none.
    /// </summary>
    public DmxTimelineTrack? SelectedTrack { get => _selectedTrack; set { if (!ReferenceEquals(_selectedTrack, value) && !CommitPendingSegment()) { OnPropertyChanged(); return; } if (SetProperty(ref _selectedTrack, value) && !_preserveSelection) SelectedSegment = value?.Segments.FirstOrDefault(); } }
    public DmxTimelineSegment? SelectedSegment
    {
        get => _selectedSegment;
        set
        {
            // Reselecting the same segment returns early, so the buffer is not overwritten with
            // the segment's stored values.
            if (ReferenceEquals(_selectedSegment, value)) return;
            // Invalid pending edits block the switch; raising PropertyChanged with the old value
            // lets the bound view revert.
            if (!CommitPendingSegment()) { OnPropertyChanged(); return; }
            // A normal selection is exclusive; SelectSegment and DuplicateSelectedSegments set
            // _preserveSelection to keep their multi-selection.
            if (!_preserveSelection) ClearSelection();
            if (!SetProperty(ref _selectedSegment, value)) return;
            if (value is not null) value.IsSelected = true;
            SegmentName = value?.Name ?? "";
            SegmentStart = value?.Start ?? 0;
            // With no segment the buffer resets to empty name, start 0 and duration 2.
            SegmentDuration = value?.Duration ?? 2;
            OnPropertyChanged(nameof(HasSegment));
            NotifySelection();
        }
    }
    public string SegmentName { get => _segmentName; set => SetProperty(ref _segmentName, value); }
    public double SegmentStart { get => _segmentStart; set => SetProperty(ref _segmentStart, value); }
    public double SegmentDuration { get => _segmentDuration; set => SetProperty(ref _segmentDuration, value); }
    public bool HasSegment => SelectedSegment is not null;
    /// <summary>
    /// Every pixel-based property scales with Zoom, so all of them are re-notified here.
    /// </summary>
    public double Zoom { get => _zoom; set { SetProperty(ref _zoom, value); OnPropertyChanged(nameof(Scale)); OnPropertyChanged(nameof(PlayheadOffset)); OnPropertyChanged(nameof(TimeMarkWidth)); OnPropertyChanged(nameof(ScaledTimelineWidth)); OnPropertyChanged(nameof(VideoEndOffset)); OnPropertyChanged(nameof(VideoEndLabelOffset)); } }
    public double Scale => Zoom / 100;
    public double TimeMarkWidth => 80 * Scale;
    public double ScaledTimelineWidth => TimelineWidth * Scale;
    public double PlaybackSeconds { get => _playbackSeconds; set { SetProperty(ref _playbackSeconds, value); OnPropertyChanged(nameof(PlayheadOffset)); } }
    /// <summary>
    /// Example: 3.5 s at zoom 150 gives 3.5 × 40 × 1.5 = 210 px.
    /// </summary>
    public double PlayheadOffset => PlaybackSeconds * 40 * Scale;
    public double ReferenceDuration
    {
        get => _referenceDuration;
        set { if (!SetProperty(ref _referenceDuration, value)) return; RefreshTimeline(); OnPropertyChanged(nameof(HasReferenceVideo)); OnPropertyChanged(nameof(VideoEndOffset)); OnPropertyChanged(nameof(VideoEndLabelOffset)); OnPropertyChanged(nameof(VideoEndTooltip)); }
    }
    public bool HasReferenceVideo => ReferenceDuration > 0;
    public double WaveformDuration { get => _waveformDuration; set { if (SetProperty(ref _waveformDuration, value)) RefreshTimeline(); } }
    public double VideoEndOffset => ReferenceDuration * 40 * Scale;
    /// <summary>
    /// Places the label 74 px left of the media end line, clamped so it never goes left of 0.
    /// </summary>
    public double VideoEndLabelOffset => Math.Max(0, VideoEndOffset - 74);
    public string VideoEndTooltip => DesktopText.Format("UI_Media_end_0_hh_mm_c391c91d", TimeSpan.FromSeconds(ReferenceDuration));
    /// <summary>
    /// Covers the longest of reference media, waveform and the latest segment end, rounded up to
    /// 2-second marks of 80 px plus one extra mark, with 1200 px as the minimum. Example: latest
    /// end 95 s gives ceil(47.5) = 48, so 48 × 80 + 80 = 3920 px; a 10 s timeline gives 480 and is
    /// raised to 1200.
    /// </summary>
    public double TimelineWidth => Math.Max(1200, Math.Ceiling(Math.Max(Math.Max(ReferenceDuration, WaveformDuration), Tracks.SelectMany(t => t.Segments).Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max()) / 2) * 80 + 80);
    /// <summary>
    /// One label per 80 px, each 2 seconds apart; the 1200 px minimum gives 15 labels from 00:00.0
    /// to 00:28.0.
    /// </summary>
    public IEnumerable<string> TimeMarks => Enumerable.Range(0, (int)(TimelineWidth / 80)).Select(i => TimeSpan.FromSeconds(i * 2).ToString(@"mm\:ss\.f"));

    public void RefreshTimeline()
    {
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(ScaledTimelineWidth));
        OnPropertyChanged(nameof(TimeMarks));
    }

    /// <summary>
    /// Returns null when the fixture fits, otherwise a localized error text; except excludes the
    /// track being edited from the overlap test.
    /// </summary>
    public string? CheckFixture(DmxTimelineTrack? except, int address, DmxModeDraft mode, bool allowAddressOverlap = false)
    {
        // All channels must lie within the 512-slot universe: address 510 with 4 channels ends at
        // 513 and is rejected, and a mode with no channels is rejected too.
        if (address < 1 || address > 512 || mode.Channels.Count < 1 || address + mode.Channels.Count - 1 > 512) return DesktopText.Get("UI_The_fixture_must_fit_within_6c348d8c");
        if (!allowAddressOverlap && HasAddressOverlap(except, address, mode)) return DesktopText.Get("UI_The_DMX_address_range_overlaps_3cefde04");
        return null;
    }

    /// <summary>
    /// Inclusive ranges are compared and group tracks are ignored. Example: an existing fixture at
    /// 1 with 6 channels covers 1–6, so a new range starting at 6 overlaps and one starting at 7
    /// does not.
    /// </summary>
    public bool HasAddressOverlap(DmxTimelineTrack? except, int address, DmxModeDraft mode) => Tracks.Any(t => !t.IsGroup && !ReferenceEquals(t, except) && address <= t.Address + t.Mode.Channels.Count - 1 && !(t.Address > address + mode.Channels.Count - 1));

    public bool DuplicateFixture(DmxTimelineTrack source)
    {
        if (!Tracks.Contains(source) || source.IsGroup || !CommitPendingSegment()) return false;
        // The first address from 1 where the whole mode fits without overlap; FirstOrDefault
        // yields 0 when none exists.
        var address = Enumerable.Range(1, 512).FirstOrDefault(a => CheckFixture(null, a, source.Mode) is null);
        if (address == 0) { Status = DesktopText.Get("Dmx_NoFreeAddressForCopy"); return false; }
        var baseName = DesktopText.Format("Dmx_FixtureCopyName", source.Name);
        var name = baseName;
        // Appends 2, 3 and so on to the copy name until no track uses it.
        for (var n = 2; Tracks.Any(t => t.Name == name); n++) name = $"{baseName} {n}";
        var copy = new DmxTimelineTrack
        {
            Name = name, ProfileName = source.ProfileName, Mode = source.Mode.Copy(), Address = address, GroupId = source.GroupId,
            Segments = new ObservableCollection<DmxTimelineSegment>(source.Segments.Select(s => s.Copy()))
        };
        // The copy goes directly after its source and keeps the same GroupId, so it joins the same
        // group.
        Tracks.Insert(Tracks.IndexOf(source) + 1, copy);
        SelectedTrack = copy;
        RefreshTimeline();
        Status = "";
        return true;
    }

    public void AddSegment(bool duplicate = false)
    {
        if (duplicate) { DuplicateSelectedSegments(); return; }
        if (!CommitPendingSegment()) return;
        if (SelectedTrack is null) { Status = DesktopText.Get("UI_Add_or_select_a_fixture_ed8e3b3a"); return; }
        // A new segment gets one value per channel of the track's mode, starting at each channel's
        // default, with its own copies of presets and rules.
        var segment = new DmxTimelineSegment { Values = new ObservableCollection<DmxTimelineValue>(SelectedTrack.Mode.Channels.Select(c => new DmxTimelineValue { Offset = c.Offset, Name = c.Name, Function = c.Function, Value = c.DefaultValue, ColorPresets = c.ColorPresets.ToList(), Rules = c.Rules.Select(r => r.Copy()).ToList() })) };
        // Ungrouped fixtures override every channel; a group overrides only the listed colour and
        // dimmer functions; a group member starts with no overrides and inherits from its group.
        // Only groups and grouped fixtures may inherit.
        foreach (var value in segment.Values) { value.IsOverride = !SelectedTrack.GroupId.HasValue && (!SelectedTrack.IsGroup || value.Function is "Dimmer" or "Red" or "Green" or "White" or "Amber" or "Blue" or "UV"); value.CanInherit = SelectedTrack.GroupId.HasValue || SelectedTrack.IsGroup; }
        // Appends after the latest end among the track's own and inherited segments, or at 0 on an
        // empty track.
        segment.Start = (SelectedTrack.Segments.Concat(SelectedTrack.InheritedSegments)).Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        // Segments may not end after 3600 s (one hour); nothing is added if the new one would.
        if (segment.Start + segment.Duration > 3600) { Status = DesktopText.Get("UI_A_timeline_cannot_exceed_60_6018c1ad"); return; }
        SelectedTrack.Segments.Add(segment);
        SelectedSegment = segment;
        Status = "";
        RefreshTimeline();
    }

    public bool ApplySegment()
    {
        if (SelectedTrack is null || SelectedSegment is null) return false;
        // Validates the buffer before touching the segment: a non-blank name, finite numbers,
        // start at least 0, duration at least 0.1 s and an end no later than 3600 s.
        if (string.IsNullOrWhiteSpace(SegmentName) || !double.IsFinite(SegmentStart) || !double.IsFinite(SegmentDuration) || SegmentStart < 0 || SegmentDuration < .1 || SegmentStart + SegmentDuration > 3600) { Status = DesktopText.Get("UI_Enter_a_name_start_0_3744ff87"); return false; }
        // The 1e-8 tolerance lets segments touch: an existing 0–2 s segment does not block one
        // starting at 2 s.
        if (SelectedTrack.Segments.Any(s => !ReferenceEquals(s, SelectedSegment) && SegmentStart < s.Start + s.Duration - 1e-8 && s.Start < SegmentStart + SegmentDuration - 1e-8)) { Status = DesktopText.Get("UI_Segments_on_the_same_fixture_fdd693db"); return false; }
        if (DmxTimelineEditing.OverlapsNewInheritedSegment(SelectedTrack, SelectedSegment, SegmentStart, SegmentDuration)) { Status = DesktopText.Get("UI_Segments_on_the_same_fixture_fdd693db"); return false; }
        // The name is stored trimmed, and the timeline width is recalculated because the segment's
        // end may have moved.
        SelectedSegment.Name = SegmentName.Trim(); SelectedSegment.Start = SegmentStart; SelectedSegment.Duration = SegmentDuration; RefreshTimeline(); Status = DesktopText.Get("UI_Segment_updated_b2ec07dd"); return true;
    }
    /// <summary>
    /// True when nothing needs saving: no selection, a selected segment that is no longer on any
    /// track, or a buffer that matches the segment. Otherwise ApplySegment decides, and its failure
    /// status is left in place.
    /// </summary>
    private bool CommitPendingSegment() => SelectedSegment is null || !Tracks.Any(t => t.Segments.Contains(SelectedSegment)) || (SegmentName == SelectedSegment.Name && SegmentStart == SelectedSegment.Start && SegmentDuration == SelectedSegment.Duration) || ApplySegment();

    /// <summary>
    /// Reloads the buffer from the selected segment after its stored timing has changed outside the
    /// buffer, so a later commit does not undo that change.
    /// </summary>
    public void SyncSegmentTiming()
    {
        if (SelectedSegment is null) return;
        SegmentName = SelectedSegment.Name;
        SegmentStart = SelectedSegment.Start;
        SegmentDuration = SelectedSegment.Duration;
        RefreshTimeline();
    }

    public bool SelectSegment(DmxTimelineSegment segment, bool toggle = false, bool range = false)
    {
        if (!CommitPendingSegment()) return false;
        var track = Tracks.FirstOrDefault(t => t.Segments.Contains(segment));
        if (track is null) return false;
        _preserveSelection = true;
        try
        {
            // Range mode selects every segment between the anchor and the clicked one in
            // start-time order; the anchor stays put so later ranges extend from the same point.
            if (range && _selectionAnchor is not null && track.Segments.Contains(_selectionAnchor))
            {
                var ordered = track.Segments.OrderBy(s => s.Start).ToList();
                var anchor = ordered.IndexOf(_selectionAnchor); var target = ordered.IndexOf(segment);
                if (!toggle) ClearSelection();
                // Example: ordered A B C D with anchor B and a click on D selects B, C and D;
                // clicking A instead selects A and B. With toggle the range is added to the
                // existing selection.
                foreach (var selected in ordered.Skip(Math.Min(anchor, target)).Take(Math.Abs(target - anchor) + 1)) selected.IsSelected = true;
            }
            else
            {
                if (toggle) { segment.IsSelected = !segment.IsSelected; _selectionAnchor = segment; }
                else { ClearSelection(); segment.IsSelected = true; _selectionAnchor = segment; }
            }
            // If a toggle just deselected the clicked segment, the last remaining selected segment
            // becomes active; with none left the clicked track stays selected and SelectedSegment
            // becomes null.
            var active = segment.IsSelected ? segment : SelectedSegments.LastOrDefault();
            SelectedTrack = active is null ? track : Tracks.First(t => t.Segments.Contains(active)); SelectedSegment = active;
        }
        finally { _preserveSelection = false; }
        NotifySelection(); return true;
    }
    public int DeleteSelectedSegments()
    {
        var selected = SelectedSegments.ToHashSet(); if (selected.Count == 0) return 0;
        // Each track's matches are copied to an array before removing, so the collection is not
        // changed while it is being enumerated.
        foreach (var track in Tracks) foreach (var segment in track.Segments.Where(selected.Contains).ToArray()) { segment.IsSelected = false; track.Segments.Remove(segment); }
        _selectionAnchor = null; SelectedSegment = null; NotifySelection(); RefreshTimeline();
        // Pulls the playhead back to the new latest segment end, or to 0 when no segments remain.
        PlaybackSeconds = Math.Min(PlaybackSeconds, Tracks.SelectMany(t => t.Segments).Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max());
        Status = DesktopText.Format("UI_0_segment_s_deleted_e810bfe6", selected.Count);
        return selected.Count;
    }
    public bool DuplicateSelectedSegments()
    {
        if (!CommitPendingSegment()) return false;
        var selected = Tracks.SelectMany(t => t.Segments.Where(s => s.IsSelected).OrderBy(s => s.Start).Select(s => (track: t, segment: s))).ToArray();
        if (selected.Length == 0) { Status = DesktopText.Get("UI_Select_at_least_one_segment_ec5fe980"); return false; }
        // One shared offset moves every copy past the end of each affected track. Per track it is
        // that track's latest end minus its earliest selected start, and the largest wins.
        // Example: a track with segments 0–2 and 2–5 and only the first selected gives 5 − 0 = 5,
        // so the copy starts at 5.
        var offset = selected.GroupBy(s => s.track).Max(g => g.Key.Segments.Max(s => s.Start + s.Duration) - g.Min(s => s.segment.Start));
        var copies = selected.Select(s => (s.track, copy: s.segment.Copy())).ToArray();
        // Rounding to 6 decimal places trims floating-point drift from the addition.
        foreach (var item in copies) item.copy.Start = Math.Round(item.copy.Start + offset, 6);
        // The limit is checked on all copies before any are added, so a failure leaves the
        // timeline unchanged.
        if (copies.Any(c => c.copy.Start + c.copy.Duration > 3600)) { Status = DesktopText.Get("UI_The_duplicated_segments_would_exceed_7b916d1e"); return false; }
        ClearSelection();
        foreach (var item in copies) { item.track.Segments.Add(item.copy); item.copy.IsSelected = true; }
        // _preserveSelection keeps all the new copies selected while the first copy becomes the
        // active segment.
        _preserveSelection = true; try { SelectedTrack = copies[0].track; SelectedSegment = copies[0].copy; } finally { _preserveSelection = false; }
        _selectionAnchor = copies[0].copy;
        NotifySelection(); RefreshTimeline(); Status = DesktopText.Format("UI_0_segment_s_duplicated_185223ad", copies.Length); return true;
    }
    /// <summary>
    /// Turns a segment inherited from the fixture's group into the fixture's own segment, with
    /// every channel overriding and set to the value the group produces at the segment's start.
    /// </summary>
    public bool CustomizeInheritedSegment(DmxTimelineTrack fixture, DmxTimelineSegment source)
    {
        if (!Tracks.Contains(fixture) || fixture.IsGroup || !fixture.InheritedSegments.Contains(source) || !CommitPendingSegment()) return false;
        if (fixture.Segments.Any(s => source.Start < s.Start + s.Duration - 1e-8 && s.Start < source.Start + source.Duration - 1e-8)) { Status = DesktopText.Get("UI_Segments_on_the_same_fixture_fdd693db"); return false; }
        // The result is read by channel offset, one entry per channel of the fixture's mode.
        var inheritedValues = DmxGroupEvaluation.Evaluate(fixture, null, source.Start, null, source);
        var segment = new DmxTimelineSegment
        {
            Name = source.Name, Start = source.Start, Duration = source.Duration,
            Values = new ObservableCollection<DmxTimelineValue>(fixture.Mode.Channels.Select(c => new DmxTimelineValue { Offset = c.Offset, Name = c.Name, Function = c.Function, Value = inheritedValues[c.Offset], IsOverride = true, CanInherit = true, ColorPresets = c.ColorPresets.ToList(), Rules = c.Rules.Select(r => r.Copy()).ToList() }))
        };
        fixture.Segments.Add(segment); SelectSegment(segment); RefreshTimeline(); Status = ""; return true;
    }
    /// <summary>
    /// Deletes a fixture's own segment so the group timeline shows through again; only allowed when
    /// the segment overlaps an inherited one, compared here without a tolerance, so segments that
    /// merely touch do not count.
    /// </summary>
    public bool RestoreInheritedSegment(DmxTimelineTrack fixture, DmxTimelineSegment segment)
    {
        if (!Tracks.Contains(fixture) || !fixture.Segments.Contains(segment) || !fixture.InheritedSegments.Any(s => segment.Start < s.Start + s.Duration && s.Start < segment.Start + segment.Duration) || !CommitPendingSegment()) return false;
        ClearSelection(); SelectedSegment = null; fixture.Segments.Remove(segment); RefreshTimeline(); Status = ""; return true;
    }

    public DmxModeDraft? InspectorMode
    {
        get
        {
            var track = SelectedTrack;
            // Fixtures and no-selection return the track's own mode; a group gets a fresh mode
            // holding copies of only its supported channels.
            if (track?.IsGroup != true) return track?.Mode;
            var mode = new DmxModeDraft { Name = DesktopText.Get("Dmx_Group") };
            var supported = SupportedGroupFunctions(track);
            foreach (var channel in track.Mode.Channels.Where(c => supported.Contains(c.Function))) mode.Channels.Add(channel.Copy());
            return mode;
        }
    }
    public IEnumerable<DmxTimelineValue>? InspectorValues
    {
        get
        {
            var track = SelectedTrack;
            var values = SelectedSegment?.Values;
            if (track?.IsGroup != true || values is null) return values;
            var supported = SupportedGroupFunctions(track);
            return values.Where(v => supported.Contains(v.Function)).ToArray();
        }
    }

    /// <summary>
    /// Rebinds group preview contexts and the inspector, then updates VisibleTracks in place so
    /// bound lists receive remove, move and insert events instead of a full reset.
    /// </summary>
    public void RefreshGroups()
    {
        RefreshPreviewContexts();
        RefreshSelectedChannels();
        var visible = new List<DmxTimelineTrack>();
        foreach (var track in Tracks.Where(t => t.GroupId is null))
        {
            visible.Add(track);
            // Members follow their group only while it is expanded, in their order within Tracks.
            if (track.IsGroup && track.IsExpanded) visible.AddRange(Tracks.Where(t => t.GroupId == track.Id));
        }
        // Removal runs backwards so RemoveAt does not shift the indexes still to be checked.
        for (var i = VisibleTracks.Count - 1; i >= 0; i--) if (!visible.Contains(VisibleTracks[i])) VisibleTracks.RemoveAt(i);
        // Each target position is filled by moving an item that is already present, or by
        // inserting it; items already in place are skipped.
        for (var i = 0; i < visible.Count; i++)
        {
            if (i < VisibleTracks.Count && ReferenceEquals(VisibleTracks[i], visible[i])) continue;
            var current = VisibleTracks.IndexOf(visible[i]);
            if (current >= 0) VisibleTracks.Move(current, i); else VisibleTracks.Insert(i, visible[i]);
        }
    }
    public DmxTimelineTrack AddGroup()
    {
        var group = new DmxTimelineTrack { Id = Guid.NewGuid(), IsGroup = true, Name = DesktopText.Get("Dmx_Group"), ProfileName = "DMX Group", Mode = DmxGroupEvaluation.CreateMode() };
        Tracks.Add(group); SelectedTrack = group; return group;
    }
    public bool AssignGroup(DmxTimelineTrack fixture, DmxTimelineTrack? group) => AssignGroup([fixture], group);
    public bool DuplicateGroup(DmxTimelineTrack source)
    {
        if (!source.IsGroup || !Tracks.Contains(source) || !CommitPendingSegment()) return false;
        var members = Tracks.Where(t => t.GroupId == source.Id).ToArray();
        // Every DMX slot used by a fixture, so each member copy can be placed in free space.
        var used = Tracks.Where(t => !t.IsGroup).SelectMany(t => Enumerable.Range(t.Address, t.Mode.Channels.Count)).ToHashSet();
        var names = Tracks.Select(t => t.Name).ToHashSet();
        // HashSet.Add returns false for a name already taken, so the counter rises until an unused
        // name is found; accepted names are kept in the set, so the copies cannot collide with
        // each other either.
        string UniqueName(string original) { var root = DesktopText.Format("Dmx_FixtureCopyName", original); var candidate = root; for (var n = 2; !names.Add(candidate); n++) candidate = $"{root} {n}"; return candidate; }
        var group = new DmxTimelineTrack { Id = Guid.NewGuid(), IsGroup = true, Name = UniqueName(source.Name), ProfileName = source.ProfileName, Mode = source.Mode.Copy(), Segments = new ObservableCollection<DmxTimelineSegment>(source.Segments.Select(s => s.Copy())) };
        var copies = new List<DmxTimelineTrack>();
        foreach (var member in members)
        {
            var size = member.Mode.Channels.Count;
            // The first address where all of the member's channels fit below 513 without touching
            // a used slot; 0 means no gap is large enough.
            var address = Enumerable.Range(1, 512).FirstOrDefault(a => a + size - 1 <= 512 && !Enumerable.Range(a, size).Any(used.Contains));
            if (address == 0) { Status = DesktopText.Get("Dmx_NoFreeAddressForCopy"); return false; }
            used.UnionWith(Enumerable.Range(address, size));
            copies.Add(new DmxTimelineTrack { Id = Guid.NewGuid(), Name = UniqueName(member.Name), ProfileName = member.ProfileName, Mode = member.Mode.Copy(), Address = address, GroupId = group.Id, Segments = new ObservableCollection<DmxTimelineSegment>(member.Segments.Select(s => s.Copy())) });
        }
        // Nothing is inserted until every member has an address, so a failure adds no tracks. The
        // group goes after its source and the member copies go at the end.
        Tracks.Insert(Tracks.IndexOf(source) + 1, group);
        foreach (var copy in copies) Tracks.Add(copy);
        foreach (var track in Tracks) track.IsFixtureSelected = false;
        SelectedTrack = group; RefreshTimeline(); Status = ""; return true;
    }
    public bool AssignGroup(IEnumerable<DmxTimelineTrack> fixtures, DmxTimelineTrack? group)
    {
        var tracks = fixtures.Distinct().ToArray();
        // The fixture list must be non-empty and hold only fixtures on this timeline; a null group
        // removes them from any group. The GroupId change then triggers RefreshGroups through
        // GroupTrackChanged.
        if (tracks.Length == 0 || tracks.Any(f => f.IsGroup || !Tracks.Contains(f)) || group is not null && (!group.IsGroup || !Tracks.Contains(group)) || !CommitPendingSegment()) return false;
        if (group is not null) group.IsExpanded = true;
        foreach (var fixture in tracks) fixture.GroupId = group?.Id;
        RefreshSelectedChannels();
        return true;
    }
    /// <summary>
    /// Clears the listed fixtures' own segments so they play their group's timeline; each fixture
    /// must belong to an existing group on this timeline.
    /// </summary>
    public bool InheritGroupTimeline(IEnumerable<DmxTimelineTrack> fixtures)
    {
        var tracks = fixtures.Distinct().ToArray();
        if (tracks.Length == 0 || tracks.Any(t => t.IsGroup || !Tracks.Contains(t) || !Tracks.Any(g => g.IsGroup && g.Id == t.GroupId)) || !CommitPendingSegment()) return false;
        ClearSelection(); SelectedSegment = null;
        foreach (var fixture in tracks) fixture.Segments.Clear();
        RefreshSelectedChannels(); RefreshTimeline(); return true;
    }
    public bool CopyFixtureTimelineToGroup(DmxTimelineTrack fixture, DmxTimelineTrack group)
    {
        if (fixture.IsGroup || !Tracks.Contains(fixture) || !group.IsGroup || !Tracks.Contains(group) || !CommitPendingSegment()) return false;
        // A fixture with its own segments is the source; an empty fixture falls back to its
        // current group's timeline.
        var source = fixture.Segments.Count == 0 ? Tracks.FirstOrDefault(t => t.IsGroup && t.Id == fixture.GroupId) : fixture;
        if (source is null) { Status = DesktopText.Get("Dmx_GroupCopyEmpty"); return false; }
        List<DmxTimelineSegment> segments;
        // A group source is copied segment by segment, while a fixture timeline is converted, and
        // any conversion failure message becomes the status.
        try { segments = source.IsGroup ? source.Segments.Select(s => s.Copy()).ToList() : DmxGroupTimelineCopy.Create(source); }
        catch (InvalidOperationException error) { Status = error.Message; return false; }
        // An empty source is refused before the target group's existing segments are cleared.
        if (source.Segments.Count == 0) { Status = DesktopText.Get("Dmx_GroupCopyEmpty"); return false; }
        ClearSelection(); SelectedSegment = null; group.Segments.Clear();
        foreach (var segment in segments) group.Segments.Add(segment);
        SelectedTrack = group; RefreshTimeline(); RefreshSelectedChannels(); Status = ""; return true;
    }
    /// <summary>
    /// Members of a removed group are ungrouped first, so none is left pointing at a group that no
    /// longer exists; the first remaining track, or null, is then selected.
    /// </summary>
    public void RemoveTrack(DmxTimelineTrack track)
    {
        if (track.IsGroup)
            foreach (var member in Tracks.Where(t => t.GroupId == track.Id).ToArray()) member.GroupId = null;
        Tracks.Remove(track);
        SelectedTrack = Tracks.FirstOrDefault();
        RefreshTimeline();
    }
    private void GroupSegmentsChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshPreviewContexts();
    private void GroupSegmentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to preview brush changes of segments on group tracks, refreshing the
        // inherited previews on every member fixture.
        if (e.PropertyName is not nameof(DmxTimelineSegment.PreviewBrush) || sender is not DmxTimelineSegment segment || !_observedSegments.TryGetValue(segment, out var track) || !track.IsGroup) return;
        foreach (var member in Tracks.Where(t => t.GroupId == track.Id).SelectMany(t => t.Segments)) member.RefreshInheritedPreview();
    }
    private void RefreshPreviewContexts()
    {
        // Handlers are detached before the map is cleared, so each segment ends up with exactly
        // one subscription.
        foreach (var segment in _observedSegments.Keys) segment.PropertyChanged -= GroupSegmentChanged;
        _observedSegments.Clear();
        foreach (var track in Tracks)
        {
            track.SetInheritedGroup(Tracks.FirstOrDefault(t => t.IsGroup && t.Id == track.GroupId));
            foreach (var segment in track.Segments)
            {
                segment.SetPreviewContext(track, Tracks.FirstOrDefault(t => t.IsGroup && t.Id == track.GroupId));
                // Inheritance is allowed on group tracks and on fixtures that belong to a group.
                foreach (var value in segment.Values) value.CanInherit = track.IsGroup || track.GroupId is not null;
                _observedSegments[segment] = track;
                segment.PropertyChanged += GroupSegmentChanged;
            }
        }
    }
    private void GroupTrackChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only membership, expansion and mode changes affect the visible order and the group
        // channels.
        if (e.PropertyName is nameof(DmxTimelineTrack.GroupId) or nameof(DmxTimelineTrack.IsExpanded) or nameof(DmxTimelineTrack.Mode))
            RefreshGroups();
    }
    /// <summary>
    /// On any change to Tracks, all previous subscriptions are detached and every current track and
    /// its Segments collection are subscribed again, followed by a full RefreshGroups.
    /// </summary>
    public DmxEditorPreview() => Tracks.CollectionChanged += (_, _) =>
    {
        foreach (var track in _observedTracks) { track.PropertyChanged -= GroupTrackChanged; track.Segments.CollectionChanged -= GroupSegmentsChanged; }
        _observedTracks.Clear();
        foreach (var track in Tracks) { _observedTracks.Add(track); track.PropertyChanged += GroupTrackChanged; track.Segments.CollectionChanged += GroupSegmentsChanged; }
        RefreshGroups();
    };
}
