/*
 * Lets the user edit playlist groups in a working copy (_draft) and saves a separate copy through
 * the injected callback after every change. If saving fails with an IO or access error, the draft
 * rolls back to the last copy that saved (_committed). Selecting a group rebuilds the member
 * checklist from the distinct playlists, and member clicks write straight into that group's
 * PlaylistIds. Turning on the All option clears Ungrouped and every group's Selected flag, and
 * turning on Ungrouped or any group flag clears All.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class PlaylistGroupsWindow : Window
{
    /// <summary>
    /// Row model for the member checklist. Included is read once when the rows are built, and
    /// clicks update the group's PlaylistIds directly rather than this property.
    /// </summary>
    public sealed class Member
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public bool Included { get; set; }
    }

    /// <summary>
    /// This is the copy being edited. On a failed save it is replaced by a clone of _committed.
    /// </summary>
    private PlaylistGroupSettings _draft;
    /// <summary>
    /// Holds the last state that was persisted without error, so a failed AutoSave can restore it.
    /// </summary>
    private PlaylistGroupSettings _committed;
    private readonly Action<PlaylistGroupSettings> _persist;
    private readonly List<Playlist> _playlists;

    /// <summary>
    /// The default path loads from LocalPlaylistGroups.Copy and saves through
    /// LocalPlaylistGroups.Save.
    /// </summary>
    public PlaylistGroupsWindow(IEnumerable<Playlist> playlists) : this(playlists,
        LocalPlaylistGroups.Copy(), LocalPlaylistGroups.Save) { }

    public PlaylistGroupsWindow(IEnumerable<Playlist> playlists,
        PlaylistGroupSettings settings, Action<PlaylistGroupSettings> persist)
    {
        InitializeComponent();
        // Both copies are JSON round-trip clones, so edits to the draft touch neither the caller's
        // settings nor the committed state.
        _draft = Clone(settings);
        _committed = Clone(settings);
        _persist = persist;
        // DistinctBy keeps the first playlist for each Id, so a repeated Id gives one checklist
        // row and counts once in UpdateMemberHeader.
        _playlists = playlists.DistinctBy(p => p.Id).ToList();
        AllInput.IsChecked = _draft.All;
        UngroupedInput.IsChecked = _draft.Ungrouped;
        RefreshGroups();
        if (LocalPlaylistGroups.LoadError != null) ErrorLabel.Text = DesktopText.Get("Groups_LoadError");
    }

    private void RefreshGroups(PlaylistGroup? selected = null)
    {
        // Clearing ItemsSource first makes the list re-read the collection, so in-place renames,
        // additions and removals show up.
        GroupList.ItemsSource = null;
        GroupList.ItemsSource = _draft.Groups;
        // Setting the selection raises Group_Changed, which rebuilds the member rows for this
        // group.
        GroupList.SelectedItem = selected ?? _draft.Groups.FirstOrDefault();
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        var group = GroupList.SelectedItem as PlaylistGroup;
        DeleteButton.IsEnabled = group != null;
        MemberList.ItemsSource = group == null ? null : _playlists.Select(p =>
            new Member { Id = p.Id, Name = p.Name, Included = group.PlaylistIds.Contains(p.Id) }).ToList();
        UpdateMemberHeader();
    }

    private void UpdateMemberHeader()
    {
        var group = GroupList.SelectedItem as PlaylistGroup;
        // The header box is disabled when no group is selected or there are no playlists to
        // toggle.
        AllMembersInput.IsEnabled = group != null && _playlists.Count > 0;
        var count = group == null ? 0 : _playlists.Count(p => group.PlaylistIds.Contains(p.Id));
        // Three-state result: with 3 playlists, 0 in the group gives false, all 3 gives true, and
        // 2 gives null (indeterminate). Ids of playlists not listed here are not counted.
        AllMembersInput.IsChecked = count == 0 ? false : count == _playlists.Count ? true : null;
    }

    private void AllMembers_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupList.SelectedItem as PlaylistGroup;
        if (group is null) return;
        foreach (var playlist in _playlists)
        {
            if (AllMembersInput.IsChecked == true) group.PlaylistIds.Add(playlist.Id);
            else group.PlaylistIds.Remove(playlist.Id);
        }
        // Reselecting the same group after the refresh rebuilds the rows, so every member checkbox
        // reflects the bulk change.
        RefreshGroups(group);
        AutoSave();
    }

    private void Member_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not PlaylistGroup group || sender is not CheckBox { DataContext: Member member } check) return;
        if (check.IsChecked == true) group.PlaylistIds.Add(member.Id);
        else group.PlaylistIds.Remove(member.Id);
        // Only the header needs recalculating, because the clicked checkbox already shows its new
        // state.
        UpdateMemberHeader();
        AutoSave();
    }

    private string? RequestName(PlaylistGroup? group = null)
    {
        // The validator rejects a name equal, ignoring case, to any other group's name. The group
        // being renamed is excluded, so a change of case only is accepted.
        var dlg = new PlaylistGroupNameDialog(group?.Name ?? "", name =>
            !_draft.Groups.Any(g => g != group && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.GroupName : null;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var name = RequestName();
        if (name is null) return;
        var group = new PlaylistGroup { Name = name };
        _draft.Groups.Add(group);
        RefreshGroups(group);
        AutoSave();
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not PlaylistGroup group) return;
        var name = RequestName(group);
        if (name is null) return;
        group.Name = name;
        RefreshGroups(group);
        AutoSave();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not PlaylistGroup group) return;
        // The dialog defaults to No, so only an explicit Yes deletes.
        var dlg = new AppDialog(DesktopText.Format("Groups_ConfirmDelete", group.Name),
            DesktopText.Get("UI_Delete_e2d0a549"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) { Owner = this };
        dlg.ShowDialog();
        if (dlg.Result == MessageBoxResult.Yes)
        {
            _draft.Groups.Remove(group);
            RefreshGroups();
            AutoSave();
        }
    }

    private void Group_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not ListBoxItem item) return;
        // The row is selected first so the menu's action applies to the right-clicked group.
        item.IsSelected = true;
        var menu = new ContextMenu();
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(new TextBlock
        {
            Text = "\uE70F", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Width = 24, VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        header.Children.Add(new TextBlock { Text = DesktopText.Get("Groups_Edit"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var edit = new MenuItem { Header = header };
        edit.Click += (_, args) =>
        {
            // Rename_Click reads GroupList.SelectedItem, so the selection is set again in case it
            // changed since the menu opened.
            GroupList.SelectedItem = item.DataContext;
            Rename_Click(item, args);
        };
        menu.Items.Add(edit);
        item.ContextMenu = menu;
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        _draft.All = AllInput.IsChecked == true;
        if (_draft.All)
        {
            _draft.Ungrouped = false;
            UngroupedInput.IsChecked = false;
            foreach (var group in _draft.Groups) group.Selected = false;
        }
        // The refresh redraws the group flag checkboxes after their Selected values were cleared.
        RefreshGroups(GroupList.SelectedItem as PlaylistGroup);
        AutoSave();
    }

    private void Ungrouped_Click(object sender, RoutedEventArgs e)
    {
        _draft.Ungrouped = UngroupedInput.IsChecked == true;
        // Turning on Ungrouped clears only All and leaves any group flags as they are.
        if (_draft.Ungrouped) { _draft.All = false; AllInput.IsChecked = false; }
        AutoSave();
    }

    private void GroupFlag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: PlaylistGroup group } check) return;
        group.Selected = check.IsChecked == true;
        if (group.Selected) { _draft.All = false; AllInput.IsChecked = false; }
        // The clicked row becomes the selected group, so the member list follows the flag the user
        // touched.
        GroupList.SelectedItem = group;
        AutoSave();
    }

    private static PlaylistGroupSettings Clone(PlaylistGroupSettings value)
        => JsonSerializer.Deserialize<PlaylistGroupSettings>(JsonSerializer.Serialize(value))!;

    private void AutoSave()
    {
        try
        {
            // The callback gets its own clone, so it never shares objects with the draft, and
            // _committed is a further clone.
            _persist(Clone(_draft));
            _committed = Clone(_draft);
            ErrorLabel.Text = "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The selection is remembered by Id because the restored clone contains new group
            // objects.
            var selected = (GroupList.SelectedItem as PlaylistGroup)?.Id;
            _draft = Clone(_committed);
            AllInput.IsChecked = _draft.All;
            UngroupedInput.IsChecked = _draft.Ungrouped;
            // If the selected group is absent from the committed copy (for example, it was just
            // added), the lookup yields null and the first group is selected instead.
            RefreshGroups(_draft.Groups.FirstOrDefault(g => g.Id == selected));
            ErrorLabel.Text = DesktopText.Get("Groups_SaveError");
        }
    }
}
