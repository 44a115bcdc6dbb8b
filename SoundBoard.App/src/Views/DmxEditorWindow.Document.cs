using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

/// <summary>The editor's document: opening, saving, importing and exporting a timeline, and its fixtures.</summary>
public partial class DmxEditorWindow
{
    /// <summary>Opens a timeline of the library, or a new untitled one when none is given.</summary>
    public DmxEditorWindow(DmxLibraryEntry? entry = null)
    {
        Preview = new DmxEditorPreview();
        PlaybackDevices = new DmxDeviceSettingsViewModel(App.Services.GetRequiredService<AppSettings>(), new DmxUsbDiscovery());
        InitializeComponent();
        DataContext = Preview;
        Preview.PropertyChanged += Model_PropertyChanged;
        Preview.PropertyChanged += Model_PropertyChanged_Selection;
        Loaded += Editor_Loaded;
        PreviewKeyDown += Interaction_KeyDown;
        Closing += Editor_Closing;
        TimelineScroll.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Timeline_DragCompleted));
        _playbackTimer.Tick += (_, _) => SynchronizeReference(force: false);
        // Index 3 is 1×; the rate stays 0 until an item is chosen.
        PreviewRateSelector.SelectedIndex = 3;
        CanPauseTimeline = false;
        StopButton.IsEnabled = false;
        InitializeHistory();
        InitializeKeepAlive();
        InitializePlayback();
        ShowDocument(entry?.Id, entry?.Timeline ?? new(1, Preview.Name, []));
    }

    private bool IsSharedReadOnly { get; set; }

    /// <summary>The undo step and unsaved-change check: the document as JSON, never validated, so it cannot throw.</summary>
    private string Snapshot() =>
        JsonSerializer.Serialize(new DmxTimelineDocument(1, Preview.Name, Preview.Tracks.ToList(), Preview.Loop, _referenceVideoPath));

    /// <summary>Replaces the working draft; the history starts again and the draft counts as saved.</summary>
    private void ShowDocument(Guid? id, DmxTimelineDocument document)
    {
        _libraryId = id;
        IsSharedReadOnly = id is { } shared && SharedDmxStateStore.Load(_library.Root)
            .Any(s => s.Kind == "timeline" && s.Id == shared && (!s.Active || !s.CanEdit));
        Preview.SelectedTrack = null;
        Preview.Tracks.Clear();
        foreach (var track in document.Tracks) Preview.Tracks.Add(track);
        Preview.Name = document.Name;
        Preview.Loop = document.Loop;
        Preview.SelectedTrack = Preview.Tracks.FirstOrDefault();
        Preview.PlaybackSeconds = 0;
        LoadReferenceVideo(document.ReferenceVideoPath);
        Preview.RefreshTimeline();
        Title = Preview.Name;
        ResetHistory();
        _saved = _historyCurrent;
    }

    private bool Confirm(string message, string title) =>
        new AppDialog(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) { Owner = this }.ShowDialog() == true;

    /// <summary>True when the draft may be replaced: it is saved, the user saves it now, or discards it.</summary>
    private bool KeepOrSaveChanges()
    {
        if (Snapshot() == _saved) return true;
        var dialog = new AppDialog(DesktopText.Get("Dmx_SaveChangesPrompt"), Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) { Owner = this };
        dialog.ShowDialog();
        return dialog.Result == MessageBoxResult.No || dialog.Result == MessageBoxResult.Yes && Save(false);
    }

    private void Editor_Closing(object? sender, CancelEventArgs e)
    {
        if (_confirmingPlaybackClose) { e.Cancel = true; return; }
        if (_playbackCancellation != null)
        {
            // Playback or the live preview is stopped first; its cleanup closes the window.
            e.Cancel = true;
            _confirmingPlaybackClose = true;
            try { if (!Confirm(DesktopText.Get("UI_Closing_this_window_will_stop_f60417c1"), Title)) return; }
            finally { _confirmingPlaybackClose = false; }
            _closeAfterPlayback = true;
            _playbackCancellation?.Cancel();
            return;
        }
        if (!KeepOrSaveChanges()) e.Cancel = true;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (_playbackCancellation == null && KeepOrSaveChanges())
            ShowDocument(null, new(1, DesktopText.Get("UI_Untitled_timeline_232237df"), []));
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_playbackCancellation != null || !KeepOrSaveChanges()) return;
        var library = new DmxLibraryWindow(_library) { Owner = this };
        if (library.ShowDialog() == true && library.SelectedEntry is { } entry) ShowDocument(entry.Id, entry.Timeline);
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save(false);
    private void SaveAs_Click(object sender, RoutedEventArgs e) => Save(true);

    /// <summary>Saves to the library; a new timeline or Save As asks for its name first and gets a new id.</summary>
    private bool Save(bool asNew)
    {
        if (!ApplySegmentProperties()) return false;
        var name = Preview.Name;
        if (asNew || _libraryId is null)
        {
            var prompt = new PlaylistGroupNameDialog(name, _ => true) { Owner = this };
            DesktopText.Set(prompt, nameof(Title), DesktopText.Get("Dmx_SaveTimelineAs"));
            if (prompt.ShowDialog() != true) return false;
            name = prompt.GroupName;
        }
        var id = asNew ? null : _libraryId;
        if (id is { } existing && Application.Current?.MainWindow?.DataContext is MainWindowViewModel main && !main.AllowSharedTimelineEdit(existing)) return false;
        try { _libraryId = _library.Save(id, name, Preview.Tracks, Preview.Loop, _referenceVideoPath); }
        catch (Exception ex)
        {
            DialogService.Error(ex.Message, DesktopText.Get("DMX_SaveFailed"), this);
            return false;
        }
        Title = Preview.Name = name;
        // A refused save never gets here, so the timeline saved is one the user may edit.
        IsSharedReadOnly = false;
        CommitHistory();
        _saved = Snapshot();
        Preview.Status = DesktopText.Get("DMX_Saved");
        return true;
    }

    /// <summary>Opens a timeline file (the format Export writes) as a new, unsaved timeline.</summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_playbackCancellation != null || !KeepOrSaveChanges()) return;
        var dialog = new OpenFileDialog { Filter = $"{DesktopText.Get("Dmx_TimelineFiles")}|*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try { ShowDocument(null, DmxTimelineStore.Load(dialog.FileName)); }
        catch (Exception ex) { DialogService.Error(ex.Message, DesktopText.Get("DMX_TimelineImportFailed"), this); }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplySegmentProperties()) return;
        var dialog = new SaveFileDialog
        {
            Filter = $"{DesktopText.Get("Dmx_TimelineFiles")}|*.json", DefaultExt = ".json",
            FileName = string.Concat(Preview.Name.Split(Path.GetInvalidFileNameChars())) + ".json"
        };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, DmxTimelineStore.Serialize(Preview.Name, Preview.Tracks, Preview.Loop, _referenceVideoPath)); }
        catch (Exception ex) { DialogService.Error(ex.Message, DesktopText.Get("UI_Cannot_export_timeline_9d086d4d"), this); }
    }

    /// <summary>The profiles the fixture inputs offer: the stored catalogue of the library.</summary>
    private void LoadProfiles()
    {
        try
        {
            var profiles = _library.Profiles.Load();
            Preview.Profiles.Clear();
            foreach (var profile in profiles) Preview.Profiles.Add(profile);
        }
        catch (Exception ex) { Preview.Status = ex.Message; }
        ProfileChoice.ItemsSource = Preview.Profiles;
        LoadFixtureSelection();
    }

    /// <summary>Shows the selected fixture's name, profile, mode and address in the fixture inputs.</summary>
    private void LoadFixtureSelection()
    {
        _loadingSelection = true;
        try
        {
            var track = Preview.SelectedTrack;
            var profile = Preview.Profiles.FirstOrDefault(p => p.Name == track?.ProfileName) ?? ProfileChoice.SelectedItem as DmxProfileDraft ?? Preview.Profiles.FirstOrDefault();
            ProfileChoice.SelectedItem = profile;
            ModeChoice.ItemsSource = profile?.Modes;
            ModeChoice.SelectedItem = profile?.Modes.FirstOrDefault(m => m.Name == track?.Mode.Name) ?? profile?.Modes.FirstOrDefault();
            FixtureName.Text = track?.Name ?? "";
            FixtureAddress.Text = track is { IsGroup: false } ? track.Address.ToString() : "";
        }
        finally { _loadingSelection = false; }
    }

    private void ProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSelection) return;
        ModeChoice.ItemsSource = (ProfileChoice.SelectedItem as DmxProfileDraft)?.Modes;
        ModeChoice.SelectedIndex = 0;
    }

    /// <summary>A fixture from the inputs, or null (with the reason in the status) when they do not fit.</summary>
    private DmxTimelineTrack? FixtureFromInputs(DmxTimelineTrack? except)
    {
        if (ProfileChoice.SelectedItem is not DmxProfileDraft profile || ModeChoice.SelectedItem is not DmxModeDraft mode
            || string.IsNullOrWhiteSpace(FixtureName.Text) || !int.TryParse(FixtureAddress.Text, out var address))
        {
            Preview.Status = DesktopText.Get("Dmx_FixtureInputsInvalid");
            return null;
        }
        if (Preview.CheckFixture(except, address, mode) is { } error) { Preview.Status = error; return null; }
        return new DmxTimelineTrack { Name = FixtureName.Text.Trim(), ProfileName = profile.Name, Mode = mode.Copy(), Address = address };
    }

    private void AddFixture_Click(object sender, RoutedEventArgs e)
    {
        if (Preview.SelectedSegment != null && !ApplySegmentProperties() || FixtureFromInputs(null) is not { } track) return;
        Preview.Tracks.Add(track);
        Preview.SelectedTrack = track;
        Preview.RefreshTimeline();
        Preview.Status = "";
    }

    /// <summary>Renames the selected track and, for a fixture, moves it and changes its profile and mode.</summary>
    private void ApplyFixture_Click(object sender, RoutedEventArgs e)
    {
        if (Preview.SelectedTrack is not { } track || Preview.SelectedSegment != null && !ApplySegmentProperties()) return;
        if (track.IsGroup)
        {
            if (!string.IsNullOrWhiteSpace(FixtureName.Text)) track.Name = FixtureName.Text.Trim();
            return;
        }
        if (FixtureFromInputs(track) is not { } input) return;
        try
        {
            // Segments keep their values only across a mode with the same channel layout.
            if (track.Segments.Count == 0) track.Mode = input.Mode;
            else DmxTimelineEditing.UpdateCompatibleMode(track, input.Mode);
        }
        catch (InvalidOperationException ex) { Preview.Status = ex.Message; return; }
        track.Name = input.Name;
        track.ProfileName = input.ProfileName;
        track.Address = input.Address;
        Preview.RefreshSelectedChannels();
        Preview.Status = "";
    }

    private void Profiles_Click(object sender, RoutedEventArgs e)
    {
        new DmxProfilesWindow(Preview.Profiles, _library.Profiles) { Owner = this }.ShowDialog();
        LoadProfiles();
    }

    private void Devices_Click(object sender, RoutedEventArgs e) => EspDevices_Click(sender, e);

    private void FixtureMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        if (sender is FrameworkElement { ContextMenu: { } menu, DataContext: DmxTimelineTrack track }) PopulateFixtureGroupMenu(menu, track);
    }

    private void DuplicateFixture_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineTrack track || !CanEditGroups) return;
        CommitHistory();
        if (track.IsGroup ? Preview.DuplicateGroup(track) : Preview.DuplicateFixture(track)) CommitHistory();
    }

    private void DeleteFixture_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineTrack track || !CanEditGroups) return;
        CommitHistory();
        Preview.RemoveTrack(track);
        CommitHistory();
    }
}
