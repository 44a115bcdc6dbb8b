/*
 * Central view model of the main window. It holds the playlists, the filtered button grid, the
 * now-playing list and the busy overlay, and turns clicks and shortcuts into playback through the
 * media, audio and video services. A click goes through PlayMediaAsync, which either starts the
 * button or applies its repeated-click action; StartMediaAsync then registers it as active, starts
 * its DMX part and awaits playback. Position events refresh the time display and the now-playing
 * list. OnPlaybackFinished chooses what follows a finished run from the loop setting and the
 * playlist's mode. Edits end with MarkChanged and an immediate save, and additions are checked
 * against plan limits first.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Buttons a guest may hold across all playlists together; a plan's maxButtons limit replaces
    /// this value.
    /// </summary>
    public const int GuestMaxButtons = 10;

    private readonly IMediaService _mediaService;
    private readonly IAudioService _audioService;
    private readonly IMediaLibraryService _mediaLibraryService;
    private readonly IKeyboardShortcutService _keyboardShortcutService;
    private readonly IPlaylistsService _playlistsService;
    private readonly ICloudSyncService? _cloudSyncService;
    /// <summary>Limits of the signed-in plan by name (maxButtons, maxPlaylists, ...); empty for a guest. 0 or less is unlimited.</summary>
    private readonly Dictionary<string, int> _planLimits = new(StringComparer.OrdinalIgnoreCase);

    private Playlist? _selectedPlaylist;
    private MediaButton? _selectedButton;
    /// <summary>
    /// The playlist whose settings were last applied. Starting a button of another playlist applies
    /// that playlist's settings.
    /// </summary>
    private Playlist? _playbackSettingsPlaylist;
    /// <summary>
    /// Set by RememberNextContext. While set, Next continues after that button in that playlist
    /// instead of starting the selected playlist from its first button.
    /// </summary>
    private Playlist? _nextContextPlaylist;
    private MediaButton? _nextContextButton;
    private SearchTabViewModel? _activeSearch;
    private string _searchQuery = "";
    private string _tagFilterQuery = "";
    private string _backupRestoreStatus = "";
    private bool _isGlobalSearch;
    private bool _isSearchTabSelected;
    private bool _isSearchBoxFocused;
    private bool _isSettingsOpen;
    private bool _isAccountPanelOpen;
    private bool _isConfigPanelOpen;
    private bool _isNowPlayingDrawerOpen;
    private bool _isBackupRestoreInProgress;
    private bool _isBackupRestoreIndeterminate;
    /// <summary>
    /// True while StartMediaAsync awaits playback; reset in its finally.
    /// </summary>
    private bool _isSwitching;
    private bool _hasTriggeredProgression;
    private bool _isSingleMediaLoopCrossfading;
    private DateTime _lastProgressionTriggerTime;
    private int _playlistSettingsGeneration;
    private long _activeMediaClickSequence;
    private double _currentPositionSeconds;
    private double _currentDurationSeconds;

    public MainWindowViewModel(List<Playlist> playlists, AppSettings appSettings, IPlaylistsService playlistsService,
        IMediaService mediaService, IAudioService audioService, IMediaLibraryService mediaLibraryService,
        IKeyboardShortcutService keyboardShortcutService, IToastService toastService, ICloudSyncService? cloudSyncService = null, IVideoService? videoService = null)
    {
        AppSettings = appSettings;
        _playlistsService = playlistsService;
        _mediaService = mediaService;
        _audioService = audioService;
        _mediaLibraryService = mediaLibraryService;
        _keyboardShortcutService = keyboardShortcutService;
        ToastService = toastService;
        _cloudSyncService = cloudSyncService;
        _videoService = videoService;
        _isNowPlayingDrawerOpen = appSettings.NowPlayingPanelOpen;

        Playlists = new ObservableCollection<Playlist>(playlists);
        ForgetUnsavedPlayedButtons();
        // A guest limit of 3 playlists applies to later additions but not to this first one.
        if (Playlists.Count == 0)
        {
            // First start: one empty playlist, so there is always one to select.
            Playlists.Add(new Playlist { Name = DesktopText.Get("UI_Playlist_7af36c50") });
            // Saved at once, so the file holds the playlist from the first start onwards.
            TriggerPlaylistsAutoSave();
        }

        // A null parameter does nothing.
        PlayCommand = new AsyncRelayCommand<MediaButton>(button => button == null ? Task.CompletedTask : PlayMediaAsync(button));
        StopCommand = new RelayCommand(StopAll);
        // Next is enabled only while a next button exists; selection changes and MarkChanged
        // re-query it.
        NextCommand = new RelayCommand(() => { if (GetNextButton() is { } next) _ = StartMediaAsync(next); }, () => GetNextButton() != null);
        // Toggles: a paused item resumes, any other item pauses.
        PauseActiveMediaCommand = new RelayCommand<ActiveMediaItemViewModel>(item => { if (item == null) return; if (item.Button.IsPaused) ResumeMediaButtonFromRepeatedClick(item.Button); else PauseMediaButton(item.Button); });
        // A stop from the now-playing list also takes an image off the screen.
        StopActiveMediaCommand = new RelayCommand<ActiveMediaItemViewModel>(item => { if (item != null) StopActiveMediaCore(item, stopImage: true); });
        SeekActiveMediaCommand = new RelayCommand<ActiveMediaItemViewModel>(SeekActiveMedia);
        AddPlaylistCommand = new RelayCommand(OnAddPlaylist);
        RenamePlaylistCommand = new RelayCommand<Playlist>(OnRenamePlaylist);
        DuplicatePlaylistCommand = new RelayCommand<Playlist>(OnDuplicatePlaylist);
        DeletePlaylistCommand = new RelayCommand<Playlist>(OnDeletePlaylist);
        DeleteButtonCommand = new RelayCommand<MediaButton>(button => { if (button != null) OnDeleteButton(button); });
        AddMediaFilesCommand = new RelayCommand(OnAddMediaFiles);
        CloseSettingsCommand = new RelayCommand(() => IsSettingsOpen = false);
        CloseAccountPanelCommand = new RelayCommand(() => IsAccountPanelOpen = false);
        OpenVideoOutputCommand = new RelayCommand(_mediaService.EnableSecondaryVideoOutput);
        CloseVideoOutputCommand = new RelayCommand(_mediaService.DisableSecondaryVideoOutput);

        _mediaService.MediaEnded += OnMediaEnded;
        _mediaService.MediaChanged += OnMediaChanged;
        _mediaService.PositionChanged += OnPositionChanged;
        _keyboardShortcutService.OnButtonTriggered += OnButtonTriggeredByShortcut;
        RegisterPlaylistShortcuts();
        InitializeDmx();
        // Playlists is never empty here, because the first-start branch above guarantees one
        // entry.
        SelectedPlaylist = Playlists[0];
        InitializeEsp();
    }

    public AppSettings AppSettings { get; }
    public IToastService ToastService { get; }
    public string? AuthUserId => AppSettings.AuthUserId;

    public ObservableCollection<Playlist> Playlists { get; }
    public ObservableCollection<MediaButton> FilteredButtons { get; } = [];
    public ObservableCollection<ActiveMediaItemViewModel> ActiveMediaItems { get; } = [];
    public ObservableCollection<SearchTabViewModel> SearchTabs { get; } = [];
    public ICommand SelectSearchCommand => new RelayCommand<SearchTabViewModel>(tab => SelectSearch(tab!));
    public ObservableCollection<string> SelectedTagFilters { get; } = [];

    public Playlist? SelectedPlaylist
    {
        get => _selectedPlaylist;
        set
        {
            // Runs only on an actual change: the grid is refiltered, the idle image refreshed and
            // Next re-queried.
            if (!SetProperty(ref _selectedPlaylist, value)) return;
            ApplyFilter();
            RefreshIdleImage();
            NextCommand.NotifyCanExecuteChanged();
        }
    }

    public MediaButton? SelectedButton { get => _selectedButton; set => SetProperty(ref _selectedButton, value); }
    public MediaButton? CurrentMedia => _mediaService.CurrentMedia;
    /// <summary>The playlist the current media belongs to.</summary>
    public Playlist? PlaybackPlaylist => GetPlaybackPlaylist();
    /// <summary>
    /// False with nothing current or when the current media is an image.
    /// </summary>
    public bool CanToggleCurrentMediaLoop => CurrentMedia is { MediaType: not MediaType.Image };
    public bool IsCurrentMediaLoopEnabled
    {
        get => CurrentMedia?.IsLoopEnabled == true;
        set
        {
            if (CurrentMedia is not { } media) return;
            // The loop flag is stored on the button itself and saved at once; with nothing current
            // the set is ignored.
            media.IsLoopEnabled = value;
            OnPropertyChanged();
            TriggerPlaylistsAutoSave();
        }
    }

    public double CurrentPositionSeconds => _currentPositionSeconds;
    /// <summary>
    /// Shown as minutes:seconds. For example, 75.4 s of 200 s reads "1:15 / 3:20".
    /// </summary>
    public string TimeDisplay => $@"{TimeSpan.FromSeconds(_currentPositionSeconds):m\:ss} / {TimeSpan.FromSeconds(_currentDurationSeconds):m\:ss}";
    public bool HasActiveMediaItems => ActiveMediaItems.Count > 0;
    /// <summary>
    /// The panel shows only when the drawer is open and something is active.
    /// </summary>
    public bool IsNowPlayingPanelVisible => HasActiveMediaItems && IsNowPlayingDrawerOpen;
    public bool IsNowPlayingDrawerOpen
    {
        get => _isNowPlayingDrawerOpen;
        set
        {
            if (!SetProperty(ref _isNowPlayingDrawerOpen, value)) return;
            // The drawer state is written to the settings, so it survives a restart.
            AppSettings.NowPlayingPanelOpen = value;
            OnPropertyChanged(nameof(IsNowPlayingPanelVisible));
        }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        // Null becomes an empty string. A change is saved into the active search tab, then the
        // grid is refiltered.
        set { if (SetProperty(ref _searchQuery, value ?? "")) { SaveSearch(); ApplyFilter(); } }
    }

    public string TagFilterQuery { get => _tagFilterQuery; set => SetProperty(ref _tagFilterQuery, value ?? ""); }
    public bool IsGlobalSearch { get => _isGlobalSearch; set { if (SetProperty(ref _isGlobalSearch, value)) UpdateSearch(); } }

    public bool IsSearchBoxFocused
    {
        get => _isSearchBoxFocused;
        // Forwarded to the shortcut service on every set, even when unchanged, and raises no
        // property notification.
        set { _isSearchBoxFocused = value; _keyboardShortcutService.SetSearchBoxFocused(value); }
    }

    public bool IsSettingsOpen { get => _isSettingsOpen; set => SetProperty(ref _isSettingsOpen, value); }
    public bool IsAccountPanelOpen { get => _isAccountPanelOpen; set => SetProperty(ref _isAccountPanelOpen, value); }
    public bool IsConfigPanelOpen { get => _isConfigPanelOpen; set => SetProperty(ref _isConfigPanelOpen, value); }
    public bool IsClosingForUpdate { get; set; }
    public bool IsBackupRestoreInProgress { get => _isBackupRestoreInProgress; private set => SetProperty(ref _isBackupRestoreInProgress, value); }
    public bool IsBackupRestoreIndeterminate { get => _isBackupRestoreIndeterminate; private set => SetProperty(ref _isBackupRestoreIndeterminate, value); }
    public string BackupRestoreStatus { get => _backupRestoreStatus; set => SetProperty(ref _backupRestoreStatus, value); }

    public AsyncRelayCommand<MediaButton> PlayCommand { get; }
    public IRelayCommand StopCommand { get; }
    public IRelayCommand NextCommand { get; }
    public ICommand PauseActiveMediaCommand { get; }
    public ICommand StopActiveMediaCommand { get; }
    public ICommand SeekActiveMediaCommand { get; }
    public ICommand AddPlaylistCommand { get; }
    public ICommand RenamePlaylistCommand { get; }
    public ICommand DuplicatePlaylistCommand { get; }
    public ICommand DeletePlaylistCommand { get; }
    public ICommand DeleteButtonCommand { get; }
    public ICommand AddMediaFilesCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand CloseAccountPanelCommand { get; }
    public ICommand OpenVideoOutputCommand { get; }
    public ICommand CloseVideoOutputCommand { get; }

    // ===== Playlists =====

    private void OnAddPlaylist()
    {
        // Guests may have 3 playlists; usage plus 1 is checked against the effective limit.
        if (!WithinLimit("maxPlaylists", 3, 1)) return;
        // SortOrder equal to the count places the new playlist last.
        var playlist = new Playlist { Name = DesktopText.Get("UI_Playlist_7af36c50"), SortOrder = Playlists.Count };
        Playlists.Add(playlist);
        SelectedPlaylist = playlist;
        MarkChanged();
        TriggerPlaylistsAutoSave();
    }

    private void OnRename(Playlist? playlist)
    {
        if (playlist == null || !AllowSharedPlaylistEdit(playlist)) return;
        // The name check accepts any name.
        var dialog = new PlaylistGroupNameDialog(playlist.Name, _ => true) { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true) return;
        playlist.Name = dialog.GroupName;
        MarkChanged();
        TriggerPlaylistsAutoSave();
    }

    public void ShowPlaylist(Playlist? playlist)
    {
        if (playlist == null) return;
        _isSearchTabSelected = false;
        SelectedPlaylist = playlist;
        ApplyFilter();
    }

    // ===== Buttons =====

    private void OnAddMediaFiles()
    {
        if (SelectedPlaylist is not { } playlist || !AllowSharedPlaylistEdit(playlist)) return;
        // Each extension becomes "*" plus the extension, joined by ";" into one filter entry for
        // the file dialog.
        var patterns = string.Join(";", AudioExtensions.Concat(VideoExtensions).Concat(ImageExtensions).Select(extension => "*" + extension));
        var dialog = new OpenFileDialog { Multiselect = true, Filter = $"{DesktopText.Get("UI_Media_buttons_f6243b1e")}|{patterns}" };
        if (dialog.ShowDialog() == true) AddMediaFiles(playlist, dialog.FileNames);
    }

    /// <summary>Copies each file into the library and adds it as a button at the end of the playlist.</summary>
    public void AddMediaFiles(Playlist playlist, IReadOnlyList<string> files)
    {
        // The whole batch is checked against the button limit before any copy, so a batch over the
        // limit adds nothing.
        if (!CanAddButtons(files.Count)) return;
        foreach (var file in files)
        {
            var extension = Path.GetExtension(file);
            // Type is chosen by extension: image first, then video; anything else counts as audio.
            var type = ImageExtensions.Contains(extension) ? MediaType.Image : VideoExtensions.Contains(extension) ? MediaType.Video : MediaType.Audio;
            try
            {
                // The file is copied into the library first, and the button keeps the library
                // path. A failure skips only this file, with an error toast, and leaves the button
                // list unchanged.
                var button = new MediaButton { Label = Path.GetFileNameWithoutExtension(file), FilePath = _mediaLibraryService.AddFile(file), MediaType = type, MediaTypes = [type], SortOrder = playlist.Buttons.Count, FileDurationSeconds = ReadFileDuration(file) };
                playlist.Buttons.Add(button);
                playlist.ButtonIds.Add(button.Id);
            }
            catch (Exception ex)
            {
                ToastService.Show(ex.Message, ToastType.Error);
            }
        }
        // Refilter, shortcut update and save run once for the whole batch, even if every file
        // failed.
        ApplyFilter();
        MarkChanged();
        TriggerPlaylistsAutoSave();
    }

    /// <summary>The file's length in seconds as TagLib reads it; 0 (unknown) when it cannot.</summary>
    private static double ReadFileDuration(string file)
    {
        try
        {
            using var tags = TagLib.File.Create(file);
            return tags.Properties.Duration.TotalSeconds;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public void EditSelectedButtonTimings()
    {
        if (SelectedButton is not { } button || !AllowSelectedButtonEdits([button])) return;
        var dialog = new BulkButtonTimingsDialog([button]) { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true || dialog.Timings is not { } timings) return;
        // Changes are made only when the dialog was confirmed and returned timings.
        timings.ApplyTo(button);
        TriggerPlaylistsAutoSave();
    }

    private void NotifyButtonSelectionChanged()
    {
        // A selection that the current filter hides is dropped.
        if (SelectedButton != null && !FilteredButtons.Contains(SelectedButton)) SelectedButton = null;
    }

    private void MarkChanged()
    {
        // Shortcuts are registered again because buttons or playlists may have changed.
        RegisterPlaylistShortcuts();
        NextCommand.NotifyCanExecuteChanged();
    }

    private void TriggerPlaylistsAutoSave()
    {
        try
        {
            // A failed save shows a 5-second error toast; the playlists in memory stay as they
            // are.
            _playlistsService.Save(Playlists.ToList());
        }
        catch (Exception ex)
        {
            ToastService.Show(ex.Message, ToastType.Error, 5);
        }
    }

    // ===== Search and tag filter =====

    /// <summary>The selected playlist's buttons, or with a search tab selected those of every playlist, that match the query and every chosen tag.</summary>
    private void ApplyFilter()
    {
        IEnumerable<MediaButton> buttons = _isSearchTabSelected
            ? ButtonTags.Search(Playlists, _searchQuery, SelectedTagFilters)
            : SelectedPlaylist?.Buttons.Where(button => ButtonTags.Matches(button, _searchQuery, SelectedTagFilters)) ?? [];
        // The grid is rebuilt in place, so bindings to FilteredButtons keep working.
        FilteredButtons.Clear();
        foreach (var button in buttons) FilteredButtons.Add(button);
    }

    private void SaveSearch()
    {
        if (_activeSearch == null) return;
        _activeSearch.Query = _searchQuery;
        _activeSearch.Tags = SelectedTagFilters.ToList();
        _activeSearch.TagQuery = TagFilterQuery;
    }

    private void ClearFilters()
    {
        // Setting the field directly skips SaveSearch and an extra ApplyFilter; the change is
        // announced by hand on the next line.
        _searchQuery = "";
        OnPropertyChanged(nameof(SearchQuery));
        SelectedTagFilters.Clear();
        TagFilterQuery = "";
        _isSearchTabSelected = false;
        ApplyFilter();
    }

    public void SetTagFilter(string tag, bool selected)
    {
        // Tags compare case-insensitively. A selected tag is added once, in normalised form, and
        // an unselected one is removed by its stored spelling.
        var existing = SelectedTagFilters.FirstOrDefault(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        if (selected && existing == null) SelectedTagFilters.Add(ButtonTags.Normalize(tag));
        else if (!selected && existing != null) SelectedTagFilters.Remove(existing);
        // Choosing or clearing a tag also empties the tag text box.
        TagFilterQuery = "";
        SaveSearch();
        ApplyFilter();
    }

    // ===== Busy overlay =====

    private void BeginBusyOperation(string status, bool isIndeterminate)
    {
        // Status and mode are set before the overlay is shown, so it never appears with stale
        // text.
        BackupRestoreStatus = status;
        IsBackupRestoreIndeterminate = isIndeterminate;
        IsBackupRestoreInProgress = true;
    }

    private void EndBackupRestore()
    {
        IsBackupRestoreInProgress = false;
        BackupRestoreStatus = "";
    }

    // ===== Plan limits =====

    public int GetEffectiveLimit(string name, int guestLimit) => _planLimits.TryGetValue(name, out var limit) ? limit : guestLimit;

    /// <summary>
    /// Placeholder buttons do not count toward maxButtons, and unknown names count as 0.
    /// </summary>
    public int GetCurrentLimitUsage(string name) => name switch
    {
        "maxButtons" => Playlists.Sum(playlist => playlist.Buttons.Count(button => !button.IsPlaceholder)),
        "maxPlaylists" => Playlists.Count,
        DmxButtonAccess.LimitKey => DmxAccess.Linked.Count,
        _ => 0
    };

    public bool CanAddButtons(int count) => WithinLimit("maxButtons", GuestMaxButtons, count);

    private bool WithinLimit(string name, int guestLimit, int adding)
    {
        var limit = GetEffectiveLimit(name, guestLimit);
        // A limit of 0 or less means unlimited. For example, a guest limit of 10 with 9 buttons
        // allows adding 1 but not 2.
        if (limit <= 0 || GetCurrentLimitUsage(name) + adding <= limit) return true;
        // The current usage is read again for the warning text.
        DialogService.Warning(DesktopText.Format("Limit_Reached", new AuthLimitViewModel(name, limit) { Current = GetCurrentLimitUsage(name) }.DisplayText), DesktopText.Get("Limit_Title"));
        return false;
    }

    // ===== Playback =====

    /// <summary>A click or shortcut: an active button follows its repeated-click action, any other starts.</summary>
    private Task PlayMediaAsync(MediaButton button)
    {
        // A playlist button can show its target and start it. The start uses the first playable
        // button, or a random one in shuffle mode.
        if (button.ButtonType == MediaButtonType.PlaylistButton)
        {
            var target = Playlists.FirstOrDefault(p => p.Id == button.TargetPlaylistId);
            if (target != null && button.ShowTargetPlaylistOnPlay) ShowPlaylist(target);
            return target != null && button.PlayTargetPlaylist && GetNextInPlaylist(target, null) is { } first ? StartMediaAsync(first) : Task.CompletedTask;
        }

        // A button not in the now-playing list, or only fading out, simply starts.
        if (!IsMediaButtonCurrentlyPlaying(button)) return StartMediaAsync(button);
        // InheritFromPlaylist takes the owning playlist's action, or Restart when no playlist
        // contains the button.
        var action = button.RepeatedMediaButtonClickAction == RepeatedMediaButtonClickAction.InheritFromPlaylist
            ? Playlists.FirstOrDefault(p => p.Buttons.Contains(button))?.RepeatedMediaButtonClickAction ?? RepeatedMediaButtonClickAction.Restart
            : button.RepeatedMediaButtonClickAction;
        switch (action)
        {
            case RepeatedMediaButtonClickAction.Stop:
                StopMediaButtonFromRepeatedClick(button);
                return Task.CompletedTask;
            case RepeatedMediaButtonClickAction.Pause:
                if (button.IsPaused) ResumeMediaButtonFromRepeatedClick(button);
                else PauseMediaButton(button);
                return Task.CompletedTask;
            // Restart and any other action stop this button's media and then start it again.
            default:
                StopMediaButtonFromRepeatedClick(button);
                return StartMediaAsync(button);
        }
    }

    private async Task StartMediaAsync(MediaButton button)
    {
        if (StartDmxOnly(button)) return;
        if (button.IsPlaceholder) return;
        // A missing file marks the button and shows a toast; nothing is registered and nothing
        // plays.
        if (!File.Exists(button.FilePath))
        {
            button.HasMissingFile = true;
            ToastService.Show(DesktopText.Format("UI_Missing_local_file_for_0_919fb180", button.DisplayName), ToastType.Error);
            return;
        }

        var owner = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
        // The owning playlist's settings are applied when they differ from the last ones applied.
        // This updates the media service and invalidates pending transitions.
        if (owner != null && !ReferenceEquals(owner, _playbackSettingsPlaylist)) ApplyPlaylistPlaybackSettings(owner, true, true);
        _isSwitching = true;
        try
        {
            // Registered before playback so the now-playing list shows it at once. On failure the
            // run is finished with "playback_error" and the item is removed again.
            RegisterActiveMedia(button);
            _dmxButtonPlayback.Start(button);
            await _mediaService.PlayAsync(button);
            // Marked as played only after playback started without an exception.
            button.HasBeenPlayed = true;
        }
        catch (Exception ex)
        {
            button.Execution?.Finish("playback_error");
            UnregisterActiveMedia(button);
            PlaybackDiagnostics.Report(ex.Message, ex);
        }
        finally
        {
            _isSwitching = false;
            // Cleared so progression can fire again for the media just started.
            _hasTriggeredProgression = false;
            RefreshPlaylistPlayingIndicators();
        }
    }

    /// <summary>Ends the current run and plays what follows it: the same media when it loops, else the playlist's next button when it advances automatically.</summary>
    private void OnPlaybackFinished()
    {
        if (_mediaService.CurrentMedia is not { } finished) return;
        var playlist = GetPlaybackPlaylist();
        // Looping media other than an image plays itself again. Otherwise a playlist with
        // auto-advance on and a playback mode other than None takes its next button.
        var next = finished.EffectiveLoopEnabled && finished.MediaType != MediaType.Image ? finished
            : playlist is { IsAutoAdvanceEnabled: true, PlaybackMode: not PlaybackMode.None } ? GetNextInPlaylist(playlist, finished) : null;
        // The finished run is closed and unregistered before the next one starts.
        finished.Execution?.Finish(null);
        UnregisterActiveMedia(finished);
        // The next start is not awaited; its errors are handled inside StartMediaAsync.
        if (next != null) _ = StartMediaAsync(next);
    }

    private bool HasAutomaticNextPlayableTrack(Playlist playlist, MediaButton media) => GetNextInPlaylist(playlist, media) != null;

    /// <summary>
    /// Sequence: the next playable button after <paramref name="current"/>, wrapping round when the
    /// playlist loops; shuffle: any other playable button.
    /// </summary>
    private static MediaButton? GetNextInPlaylist(Playlist playlist, MediaButton? current)
    {
        // Placeholders and playlist buttons are never chosen.
        var playable = playlist.Buttons.Where(button => !button.IsPlaceholder && button.ButtonType == MediaButtonType.MediaButton).ToList();
        if (playlist.PlaybackMode == PlaybackMode.Shuffle)
        {
            var others = playable.Where(button => button != current).ToList();
            // Shuffle picks uniformly among the others. With only the current button playable it
            // returns null, and the same button never repeats.
            return others.Count == 0 ? null : others[Random.Shared.Next(others.Count)];
        }
        // For example, with 3 playable buttons and the current one at index 2, a looping playlist
        // gives index 0 and a non-looping one gives null. A current button absent from the list
        // (index -1) gives the first.
        var index = current == null ? -1 : playable.IndexOf(current);
        if (index + 1 < playable.Count) return playable[index + 1];
        return playlist.IsLoopEnabled && playable.Count > 0 && index >= 0 ? playable[0] : null;
    }

    /// <summary>
    /// With no remembered context, Next starts the selected playlist, or the first one, from its
    /// first playable button.
    /// </summary>
    private MediaButton? GetNextButton() => GetNextInPlaylist(_nextContextPlaylist ?? SelectedPlaylist ?? Playlists[0], _nextContextPlaylist == null ? null : _nextContextButton);

    private void RememberNextContext()
    {
        if (_mediaService.CurrentMedia is not { } media) return;
        _nextContextButton = media;
        _nextContextPlaylist = GetPlaybackPlaylist();
    }

    /// <summary>
    /// A button found in several playlists resolves to the first playlist that contains it.
    /// </summary>
    private Playlist? GetPlaybackPlaylist()
    {
        var media = _mediaService.CurrentMedia;
        return media == null ? null : Playlists.FirstOrDefault(p => p.Buttons.Contains(media));
    }

    private void ApplyPlaylistPlaybackSettings(Playlist playlist, bool updateMediaService, bool invalidatePendingTransitions)
    {
        _playbackSettingsPlaylist = playlist;
        if (updateMediaService) _mediaService.SetCurrentPlaylist(playlist);
        RefreshIdleImage();
        if (invalidatePendingTransitions) _playlistSettingsGeneration++;
    }

    /// <summary>Gives the button a new run unless its current one is still going.</summary>
    private void EnsureMediaExecution(MediaButton button)
    {
        // A run that is neither terminal nor asked to stop is kept, so repeated calls leave it
        // alone.
        if (button.Execution is { Terminal: false, IsStopRequested: false }) return;
        var owner = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
        // The decoder loops only looping audio. Loop crossfade uses the owner's crossfade duration
        // when mixing on transition is on, else 0. The playback rate from the settings is also
        // stored on the button.
        button.Execution = new MediaExecution(button.Id)
        {
            AllowOverlap = button.EffectiveAllowOverlap,
            DecoderLoopEnabled = button.EffectiveLoopEnabled && button.MediaType == MediaType.Audio,
            LoopStart = GetSegmentStart(button),
            LoopEnd = button.EndTime,
            LoopCrossfadeSeconds = owner?.IsMixOnTransitionEnabled == true ? owner.CrossfadeDuration : 0,
            PlaybackRate = button.ActivePlaybackRate = AppSettings.PlaybackRate
        };
    }

    /// <summary>Starts a looping video again before its end; the video service fades the outgoing pass.</summary>
    private async Task RestartCurrentMediaLoopWithCrossfade(MediaButton button, double fadeSeconds)
    {
        // The flag is cleared in finally, even if the restart throws.
        _isSingleMediaLoopCrossfading = true;
        try
        {
            button.Execution?.Finish(null);
            UnregisterActiveMedia(button);
            await StartMediaAsync(button);
        }
        finally
        {
            _isSingleMediaLoopCrossfading = false;
        }
    }

    private void OnPositionChanged(double positionSeconds)
    {
        var media = _mediaService.CurrentMedia;
        var durationSeconds = _mediaService.GetDuration().TotalSeconds;
        // The displayed position and duration are relative to the button's segment, not to the
        // whole file.
        _currentPositionSeconds = ToRelativeSegmentPosition(media, positionSeconds, durationSeconds);
        _currentDurationSeconds = GetSegmentDuration(media, durationSeconds);
        OnPropertyChanged(nameof(CurrentPositionSeconds));
        OnPropertyChanged(nameof(TimeDisplay));
        SynchronizeSeekDisplays(media, _currentPositionSeconds, durationSeconds);
        RefreshActiveMediaItems();
        // The progression check compares with the button's absolute EndTime, so it gets the
        // position in the file, not in the segment.
        CheckPlaylistProgression(durationSeconds, positionSeconds);
    }

    // ===== Now playing =====

    /// <summary>
    /// Drops items whose fade-out retain time has passed, and those not fading whose run has ended:
    /// replaced, stopped, or (for media that plays over others) no longer playing.
    /// </summary>
    private void RefreshActiveMediaItems()
    {
        // An item fading out stays until its retain time passes. Any other item goes once its run
        // is terminal, or once the media service no longer runs it while it is neither paused nor
        // fading to pause.
        foreach (var item in ActiveMediaItems.Where(i => i.FadingOutUntilUtc is { } until ? until <= DateTime.UtcNow : i.Button.Execution is { } run
                     && (run.Terminal || !i.Button.IsPaused && !i.Button.IsFadingToPause && _mediaService is MediaService media && !media.IsMediaButtonRunning(i.Button, run))).ToList())
        {
            ActiveMediaItems.Remove(item);
            // IsPlaying stays true while another item of the same button remains.
            item.Button.IsPlaying = ActiveMediaItems.Any(i => i.Button == item.Button);
        }
        OnPropertyChanged(nameof(HasActiveMediaItems));
        OnPropertyChanged(nameof(IsNowPlayingPanelVisible));
    }

    private void RefreshPlaylistPlayingIndicators()
    {
        OnPropertyChanged(nameof(PlaybackPlaylist));
        NextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Items fading out do not count, so a click on a fading button starts it afresh.
    /// </summary>
    private bool IsMediaButtonCurrentlyPlaying(MediaButton button) => ActiveMediaItems.Any(item => item.Button == button && !item.IsFadingOut);

    /// <summary>Stops only this button's media; a current one stops being current first, so its end does not advance the playlist.</summary>
    private void StopMediaButtonFromRepeatedClick(MediaButton button)
    {
        // The run is finished as an explicit stop before the media is touched.
        button.Execution?.Finish("explicit_stop");
        button.IsPaused = false;
        var mediaService = _mediaService as MediaService;
        if (button.MediaType == MediaType.Image)
        {
            mediaService?.StopImage(button);
        }
        else
        {
            if (ReferenceEquals(_mediaService.CurrentMedia, button)) mediaService?.UpdateCurrentMedia(null);
            // Audio and video stop by file path, so every instance of the same file stops.
            if (button.MediaType == MediaType.Audio) _audioService.StopByFilePath(button.FilePath);
            else _mediaService.StopVideoByFilePath(button.FilePath);
        }
        UnregisterActiveMedia(button);
    }

    private void StopActiveMediaCore(ActiveMediaItemViewModel item, bool stopImage)
    {
        // An image stopped with stopImage false stays on screen; only its list entry goes.
        if (item.MediaType == MediaType.Image && !stopImage) UnregisterActiveMedia(item.Button);
        else StopMediaButtonFromRepeatedClick(item.Button);
    }

    private void StopAll()
    {
        // Iterates a copy, since each stop removes items from ActiveMediaItems.
        foreach (var item in ActiveMediaItems.ToList()) StopActiveMediaCore(item, stopImage: true);
        (_mediaService as MediaService)?.UpdateCurrentMedia(null);
        // The service stop runs last and also covers media with no list entry.
        _mediaService.Stop();
    }

    /// <summary>An image under an incoming audio or video cue is kept as paused when it asks for that, else taken off the list (and off screen for a video).</summary>
    private void PauseReplacedMedia(ActiveMediaItemViewModel item, MediaButton incomingButton)
    {
        if (item.Button.PauseWhenReplaced) item.Button.IsPaused = true;
        else StopActiveMediaCore(item, stopImage: incomingButton.MediaType == MediaType.Video);
    }

    private void PauseMediaButton(MediaButton button)
    {
        // A DMX-only button is only flagged. The current media pauses through the service, and any
        // other button is paused as replaced media with no fade.
        if (button.IsDmxOnly) button.IsPaused = true;
        else if (ReferenceEquals(_mediaService.CurrentMedia, button)) _mediaService.Pause();
        else (_mediaService as MediaService)?.PauseForReplacement(button, 0);
    }

    private void ResumeMediaButtonFromRepeatedClick(MediaButton button) => ResumePausedButton(button, 0);

    /// <summary>The resumed button becomes the current media again; a DMX-only one, never the current media, only goes on.</summary>
    private bool ResumePausedButton(MediaButton button, double fadeInSeconds)
    {
        // Nothing happens unless the button is paused and its run can resume; a missing run counts
        // as resumable.
        if (!button.IsPaused || button.Execution?.CanResume == false) return false;
        if (button.IsDmxOnly) { button.IsPaused = false; return true; }
        if (!ReferenceEquals(_mediaService.CurrentMedia, button)) (_mediaService as MediaService)?.UpdateCurrentMedia(button);
        // Resume acts on whatever is current, which the line above has just made this button.
        _mediaService.Resume();
        return true;
    }

    private void SeekActiveMedia(ActiveMediaItemViewModel? item)
    {
        if (item == null) return;
        var button = item.Button;
        // DMX follows the seek in every case, current media or not.
        _dmxButtonPlayback.Seek(button, item.PositionSeconds);
        if (ReferenceEquals(button, _mediaService.CurrentMedia))
        {
            SeekCurrentMediaToRelativePosition(item.PositionSeconds);
            return;
        }
        // For media that is not current, the segment-relative position is mapped to a file
        // position using the stored file duration, then applied by file path. Images are not
        // seeked.
        var absoluteSeconds = ToAbsoluteSegmentPosition(button, item.PositionSeconds, button.FileDurationSeconds);
        if (button.MediaType == MediaType.Audio) _audioService.SetPositionByFilePath(button.FilePath, absoluteSeconds);
        else if (button.MediaType == MediaType.Video) _mediaService.SetVideoPositionByFilePath(button.FilePath, absoluteSeconds);
    }
}
