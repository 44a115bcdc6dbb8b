using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    private DmxButtonPlayback _dmxButtonPlayback = null!;

    /// <summary>The plan's DMX button limit ("maxDmxButtons", 0 = unlimited); a guest plays one.</summary>
    public DmxButtonAccess DmxAccess { get; private set; } = null!;
    public string DmxLibraryRoot => _mediaLibraryService.GetLibraryRoot();

    /// <summary>The timeline opened from the library opens in the editor.</summary>
    public ICommand OpenDmxLibraryCommand => new RelayCommand(() =>
    {
        var library = new DmxLibraryWindow(new DmxLibraryService(DmxLibraryRoot)) { Owner = Application.Current.MainWindow };
        if (library.ShowDialog() == true && library.SelectedEntry is { } entry) new DmxEditorWindow(entry).Show();
    });

    public ICommand OpenDmxProfilesCommand => new RelayCommand(() =>
        new DmxProfilesWindow(new ObservableCollection<DmxProfileDraft>(), new DmxLibraryService(DmxLibraryRoot).Profiles) { Owner = Application.Current.MainWindow }.ShowDialog());

    /// <summary>Links a timeline picked in the library to the button; the plan's DMX button limit refuses one link too many.</summary>
    public ICommand LinkDmxTimelineCommand => new RelayCommand<MediaButton>(button =>
    {
        if (button == null) return;
        if (!DmxAccess.CanAssign(button)) { DialogService.Warning(DmxButtonAccess.BlockedMessage, "DMX"); return; }
        var library = new DmxLibraryWindow(new DmxLibraryService(DmxLibraryRoot)) { Owner = Application.Current.MainWindow };
        if (library.ShowDialog() != true || library.SelectedEntry is not { } entry) return;
        button.DmxTimelineId = entry.Id;
        TriggerPlaylistsAutoSave();
    });

    public ICommand UnlinkDmxTimelineCommand => new RelayCommand<MediaButton>(button =>
    {
        if (button?.DmxTimelineId is null) return;
        button.DmxTimelineId = null;
        TriggerPlaylistsAutoSave();
    });

    /// <summary>
    /// Picks which linked buttons play DMX when there are more than the plan allows; the first
    /// one picked is the free one.
    /// </summary>
    public void ChooseFreeDmxButton()
    {
        var list = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = nameof(DmxTrialChoice.Label),
            ItemsSource = Playlists.SelectMany(p => p.Buttons.Where(DmxAccess.Linked.Contains).Select(b => new DmxTrialChoice(b, $"{p.Name} / {b.DisplayName}"))).ToList() };
        var window = new Window { Title = "DMX", Width = 420, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow };
        var confirm = new Button { Content = DesktopText.Get("Dialog_OK") };
        confirm.Click += (_, _) => window.DialogResult = true;
        window.Content = DmxProfileSelectionWindow.Shell(list, confirm);
        if (window.ShowDialog() != true) return;
        try { DmxAccess.Choose(list.SelectedItems.Cast<DmxTrialChoice>().Select(c => c.Button)); }
        catch (InvalidOperationException ex) { DialogService.Warning(ex.Message, "DMX"); }
    }

    /// <summary>Joins a button's DMX timeline to its media: it starts with the media and stops, pauses and follows with it.</summary>
    private void InitializeDmx()
    {
        DmxAccess = new DmxButtonAccess(() => Playlists.SelectMany(p => p.Buttons), () => GetEffectiveLimit(DmxButtonAccess.LimitKey, 1), AppSettings);
        _dmxButtonPlayback = new DmxButtonPlayback(AppSettings, new DmxLibraryService(DmxLibraryRoot), canStart: DmxAccess.CanPlay);
        _dmxButtonPlayback.Failed += message => ToastService.Show(message, ToastType.Error, 5);
        // A DMX-only button plays for as long as its timeline runs.
        _dmxButtonPlayback.Ended += button => Application.Current?.Dispatcher.BeginInvoke(() => { if (button.IsDmxOnly) UnregisterActiveMedia(button); });
        _mediaService.PositionChanged += seconds =>
        {
            if (_mediaService.CurrentMedia is { } media)
                _dmxButtonPlayback.FollowMedia(media, ToRelativeSegmentPosition(media, seconds, _mediaService.GetDuration().TotalSeconds), !media.IsPaused);
        };
    }

    /// <summary>A DMX-only button plays its timeline alone and is listed while it runs; false for any other button.</summary>
    private bool StartDmxOnly(MediaButton button)
    {
        if (!button.IsDmxOnly) return false;
        _dmxButtonPlayback.Start(button);
        if (_dmxButtonPlayback.IsActive(button)) RegisterActiveMedia(button);
        return true;
    }
}
