/*
 * Edits a working list of DMX fixture profiles and saves it back through an optional store. The
 * constructor wraps the caller's catalogue in a DmxProfilesPreview. When a store is given, it
 * replaces the preview's profiles with the store's, then binds the preview as the data context.
 * Nearly every button handler first commits pending channel-grid edits and stops if that fails.
 * Deletes go through an inline prompt whose target is held in two fields, and deleted profile ids
 * collect until Apply hands them to the store. After a successful save, Apply refills the caller's
 * catalogue with Copy() of each edited profile.
 */
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using MessageBox = System.Windows.MessageBox;

namespace SoundBoard.App.Views;

public partial class DmxProfilesWindow : Window
{
    private readonly ObservableCollection<DmxProfileDraft> _catalogue;
    /// <summary>
    /// Ids of profiles confirmed for deletion since the last successful save; kept after a failed
    /// save so the next Apply passes them again.
    /// </summary>
    private readonly HashSet<Guid> _deletedProfiles = [];
    /// <summary>
    /// Target of the open delete prompt: a null _deleteMode means the whole profile, otherwise only
    /// that mode of _deleteProfile.
    /// </summary>
    private DmxProfileDraft? _deleteProfile;
    private DmxModeDraft? _deleteMode;
    private readonly DmxProfileStore? _store;
    /// <summary>
    /// Set when the store load throws; Import and Apply then return at once, so the unloaded list
    /// is never written through the store.
    /// </summary>
    private bool _loadFailed;
    public DmxProfilesPreview Preview { get; }
    public DmxProfilesWindow(ObservableCollection<DmxProfileDraft> catalogue, DmxProfileStore? store = null)
    {
        _catalogue = catalogue;
        _store = store;
        var window = System.Windows.Application.Current?.MainWindow;
        // Runs only when the main window's view model holds a user id that parses as a Guid, and
        // before the Load call below.
        if (window?.DataContext is MainWindowViewModel model && Guid.TryParse(model.AuthUserId, out var accessUser)) store?.RestoreOwnerAccess(accessUser);
        Preview = new DmxProfilesPreview(catalogue); InitializeComponent();
        if (store is not null)
            try
            {
                var profiles = store.Load();
                // Store contents replace what the preview took from the catalogue; the selection
                // becomes the first profile, or null when the store returns none.
                Preview.Profiles.Clear();
                foreach (var profile in profiles) Preview.Profiles.Add(profile);
                Preview.SelectedProfile = Preview.Profiles.FirstOrDefault();
            }
            catch (Exception ex) { _loadFailed = true; Preview.Error = DesktopText.Concat(DesktopText.Get("UI_Cannot_load_profiles_Existing_file_339fab5e"), ex.Message); }
        // Runs even after a failed load, so every listed profile has its sharing and edit flags
        // set.
        RefreshSharing(); DataContext = Preview;
    }
    /// <summary>
    /// Commits the cell first, then the row; if the cell commit fails (for example on an invalid
    /// value) the row commit is skipped and false is returned.
    /// </summary>
    private bool CommitEdits() => ChannelsGrid.CommitEdit(DataGridEditingUnit.Cell, true) && ChannelsGrid.CommitEdit(DataGridEditingUnit.Row, true);
    public void RefreshSharing()
    {
        var states = _store?.SharedProfiles ?? [];
        var model = System.Windows.Application.Current?.MainWindow?.DataContext as MainWindowViewModel;
        foreach (var profile in Preview.Profiles)
        {
            // A store share entry matched by id decides the flags. With no entry, the profile is
            // editable and deletable, and it is shared only if the main view model badges it. An
            // inactive entry gives shared, read-only and not deletable. An active entry with
            // CanEdit is editable but still not deletable.
            var state = states.FirstOrDefault(state => state.Id == profile.Id);
            profile.IsShared = state is not null || model?.SharedDmxBadges.Contains(("profile", profile.Id)) == true;
            profile.CanEdit = state is null || (state.Active && state.CanEdit);
            profile.CanDelete = state is null;
        }
    }
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitEdits()) return;
        var selector = new DmxProfileSelectionWindow(Preview.Profiles, false) { Owner = this };
        if (selector.ShowDialog() != true) return;
        // The localized filter is used as is; DefaultExt with AddExtension appends .mbprofiles
        // when the typed name has no extension.
        var file = new SaveFileDialog { Title = DesktopText.Get("DMX_ProfileExport"), Filter = DesktopText.Get("DMX_ProfileFileFilter"), DefaultExt = ".mbprofiles", AddExtension = true, FileName = "MediaBoard-profiles.mbprofiles" };
        if (file.ShowDialog(this) != true) return;
        try { DmxProfileExchange.Export(file.FileName, selector.Selected); Preview.Error = DesktopText.Get("DMX_ProfileExported"); }
        catch (Exception ex) { Trace.TraceError("Profile export: {0}", ex); Preview.Error = DesktopText.Get("DMX_ProfileExportFailed"); }
    }
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // Blocked after a failed load, like Apply.
        if (_loadFailed || !CommitEdits()) return;
        var file = new OpenFileDialog { Title = DesktopText.Get("DMX_ProfileImport"), Filter = DesktopText.Get("DMX_ProfileFileFilter"), CheckFileExists = true };
        if (file.ShowDialog(this) != true) return;
        try
        {
            var parsed = DmxProfileExchange.Parse(File.ReadAllText(file.FileName));
            var selector = new DmxProfileSelectionWindow(parsed, true) { Owner = this };
            if (selector.ShowDialog() != true) return;
            // PrepareImport checks the selection against the current profiles and may return
            // fewer. The summary reports returned and skipped counts: 5 selected with 3 returned
            // gives 3 and 2.
            var imported = DmxProfileExchange.PrepareImport(selector.Selected, Preview.Profiles);
            foreach (var profile in imported) Preview.Profiles.Add(profile);
            if (imported.Count > 0) Preview.SelectedProfile = imported[0];
            // Gives the newly added profiles their sharing and edit flags.
            RefreshSharing();
            Preview.Error = DesktopText.Format("DMX_ProfileImportSummary", imported.Count, selector.Selected.Count - imported.Count);
            if (imported.Count > 0) Preview.Error += " " + DesktopText.Get("DMX_ProfileImported");
        }
        catch (Exception ex) { Trace.TraceError("Profile import: {0}", ex); Preview.Error = DesktopText.Get("DMX_ProfileExchangeInvalid"); }
    }
    /// <summary>
    /// The clicked button's DataContext is the channel row it sits in; other senders are ignored.
    /// </summary>
    private void Colors_Click(object sender, RoutedEventArgs e) { if (CommitEdits() && (sender as FrameworkElement)?.DataContext is DmxChannelDraft draft) new DmxColorPresetsDialog(draft) { Owner = this }.ShowDialog(); }
    private void Rules_Click(object sender, RoutedEventArgs e) { if (!CommitEdits() || Preview.SelectedMode is null || (sender as FrameworkElement)?.DataContext is not DmxChannelDraft channel) return; new DmxChannelRulesWindow(Preview.SelectedMode, channel) { Owner = this }.ShowDialog(); }
    private void New_Click(object sender, RoutedEventArgs e) { if (CommitEdits()) Preview.AddProfile(false); }
    private void Duplicate_Click(object sender, RoutedEventArgs e) { if (CommitEdits() && Preview.SelectedProfile is not null) Preview.AddProfile(true); }
    private void AddMode_Click(object sender, RoutedEventArgs e) { if (CommitEdits()) Preview.AddMode(); }
    private void AddChannel_Click(object sender, RoutedEventArgs e) { if (CommitEdits()) Preview.AddChannel(); }
    private void DeleteChannel_Click(object sender, RoutedEventArgs e) { if (CommitEdits()) Preview.DeleteChannel(ChannelsGrid.SelectedItem as DmxChannelDraft); }
    /// <summary>
    /// Only records the target and shows the prompt; ConfirmDelete_Click does the removal.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e) { if (Preview.SelectedProfile is null || !CommitEdits()) return; _deleteProfile = Preview.SelectedProfile; _deleteMode = null; DesktopText.Set(DeleteText, nameof(DeleteText.Text), DesktopText.Format("UI_Delete_profile_0_and_its_c8fa0a96", _deleteProfile.Name)); DeletePrompt.Visibility = Visibility.Visible; }
    private void DeleteMode_Click(object sender, RoutedEventArgs e) { if (Preview.SelectedMode is null || !CommitEdits()) return; _deleteProfile = Preview.SelectedProfile; _deleteMode = Preview.SelectedMode; DesktopText.Set(DeleteText, nameof(DeleteText.Text), DesktopText.Format("UI_Delete_mode_0_6fca706f", _deleteMode.Name)); DeletePrompt.Visibility = Visibility.Visible; }
    private void Keep_Click(object sender, RoutedEventArgs e) { DeletePrompt.Visibility = Visibility.Collapsed; _deleteProfile = null; _deleteMode = null; }
    private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
    {
        // Skips the removal when the remembered profile has left the list since the prompt opened.
        if (_deleteProfile is not null && Preview.Profiles.Contains(_deleteProfile))
        {
            // Preview's delete methods take no argument, so the target is reselected before
            // calling them.
            Preview.SelectedProfile = _deleteProfile;
            if (_deleteMode is null)
            {
                // Profiles with a store share entry (CanDelete false) are never removed or
                // recorded.
                if (!_deleteProfile.CanDelete) return;
                _deletedProfiles.Add(_deleteProfile.Id);
                Preview.DeleteProfile();
            }
            else if (_deleteProfile.Modes.Contains(_deleteMode))
            {
                Preview.SelectedMode = _deleteMode;
                Preview.DeleteMode();
            }
        }

        // Hides the prompt and clears both targets after either deletion path or a stale target.
        Keep_Click(sender, e);
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_loadFailed) return;
        // An uncommitted cell blocks saving with its own message before whole-list validation
        // runs.
        if (!CommitEdits()) { Preview.Error = DesktopText.Get("UI_Correct_the_invalid_channel_value_2b6da1c8"); return; }
        if (!Preview.Validate()) return;
        try
        {
            // A throw from either store call skips the catalogue refresh and shows the exception
            // message.
            _store?.ValidateSharedEdits(Preview.Profiles);
            _store?.SaveUserEdits(Preview.Profiles, _deletedProfiles);
            // Cleared only once the store save has returned without throwing.
            _deletedProfiles.Clear();
            _catalogue.Clear();
            foreach (var profile in Preview.Profiles) _catalogue.Add(profile.Copy());
            Preview.Error = DesktopText.Get("UI_Profiles_saved_31c9a779");
        }
        catch (Exception ex) { Preview.Error = DesktopText.Concat(DesktopText.Get("UI_Could_not_save_profiles_e6d6de22"), ex.Message); }
    }
    private void Test_Click(object sender, RoutedEventArgs e)
    {
        // Testing needs committed, valid profiles and both a selected profile and mode.
        if (!CommitEdits() || !Preview.Validate() || Preview.SelectedMode is null || Preview.SelectedProfile is null) return;
        new DmxFixtureTestWindow(Preview.SelectedProfile.Name, Preview.SelectedMode) { Owner = this }.ShowDialog();
    }
    private void ChannelHelp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = CreateChannelHelpDialog(); dialog.Owner = this; dialog.ShowDialog();
    }
    internal AppDialog CreateChannelHelpDialog()
    {
        // Caps the message height at work area minus 180, never under 160: a 1040 high work area
        // gives 860, a 300 high one gives 160.
        var dialog = new AppDialog("", DesktopText.Get("UI_Channel_columns_f56177d5"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null)
        { MessageMaxHeight = Math.Max(160, SystemParameters.WorkArea.Height - 180) };
        (string Name, string Description)[] entries =
        [
            ("CH", DesktopText.Get("UI_Relative_channel_number_With_start_55489f1e")),
            (DesktopText.Get("UI_Name_dcd1d522"), DesktopText.Get("UI_A_descriptive_label_such_as_bd3b3087")),
            (DesktopText.Get("UI_Function_c8037103"), DesktopText.Get("UI_The_base_channel_type_Dimmer_50ce939f")),
            (DesktopText.Get("UI_Default_21b111cb"), DesktopText.Get("UI_A_value_from_0_to_e1b0e963")),
            (DesktopText.Get("UI_Ranges_notes_681c5486"), DesktopText.Get("UI_Notes_about_the_channel_behavior_29cb36db"))
        ];
        var inlines = new List<Inline>();
        // Each entry becomes a bold name, then a new line, the description and a blank line before
        // the next entry.
        foreach (var (name, description) in entries)
        {
            inlines.Add(new Bold(DesktopText.Live(new Run(name))));
            inlines.Add(DesktopText.Live(new Run(DesktopText.Concat(DesktopText.Concat("\n", description), "\n\n"))));
        }
        // The closing note follows the last entry's blank line.
        inlines.Add(DesktopText.Live(new Run(DesktopText.Get("UI_Each_mode_has_its_own_f1341a6f"))));
        dialog.SetMessageContent(inlines);
        return dialog;
    }
}
