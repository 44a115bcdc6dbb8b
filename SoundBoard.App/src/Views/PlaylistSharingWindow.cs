using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.Auth;

namespace SoundBoard.App.Views;

/// <summary>
/// Shares a playlist, DMX timeline or fixture profile: the cloud catalogue of one resource kind with
/// its badges, the shares of the selected resource (accept, leave, revoke, permissions) and an
/// invitation by e-mail. SyncRequested tells the caller that a sync should follow.
/// </summary>
public sealed class PlaylistSharingWindow : Window
{
    private static readonly string[] Kinds = ["playlist", "timeline", "profile"];
    private readonly CloudSyncService _service;
    private readonly Guid _userId;
    private readonly Playlist _playlist;
    private readonly ICommand _upgradeCommand;
    private readonly SharingSyncChanges _changes = new();
    private readonly TabControl _tabs = new();
    private readonly ListBox _resources = new() { MinHeight = 140 };
    private readonly StackPanel _shares = new();
    private readonly TextBox _email = new() { MinWidth = 220 };
    private readonly CheckBox _canEdit = new() { Content = DesktopText.Get("Sharing_CanEdit"), Margin = new Thickness(8, 0, 0, 0) };
    private readonly CheckBox _canEditTimelines = new() { Content = DesktopText.Get("Sharing_CanEditTimelines"), Margin = new Thickness(8, 0, 0, 0) };
    private List<CloudPlaylistSummary> _catalogue = [];

    public PlaylistSharingWindow(CloudSyncService service, Guid userId, Playlist playlist, ICommand upgradeCommand, string resourceKind)
    {
        (_service, _userId, _playlist, _upgradeCommand) = (service, userId, playlist, upgradeCommand);
        Title = DesktopText.Get("Sharing_Title");
        Width = 640;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        foreach (var kind in Kinds) _tabs.Items.Add(new TabItem { Header = DesktopText.Get("Sharing_Kind_" + kind), Tag = kind });
        _tabs.SelectedIndex = Math.Max(0, Array.IndexOf(Kinds, resourceKind));
        var invite = new Button { Content = DesktopText.Get("Sharing_Invite"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        var inviteRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { _email, _canEdit, _canEditTimelines, invite } };
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(_tabs, Dock.Top);
        DockPanel.SetDock(inviteRow, Dock.Bottom);
        root.Children.Add(_tabs);
        root.Children.Add(inviteRow);
        root.Children.Add(new StackPanel { Children = { _resources, new ScrollViewer { Content = _shares, MaxHeight = 260, Margin = new Thickness(0, 8, 0, 0) } } });
        Content = root;

        _tabs.SelectionChanged += async (_, e) => { if (e.Source == _tabs) await RefreshAsync(); };
        _resources.SelectionChanged += (_, _) => ShowShares();
        invite.Click += async (_, _) => await InviteAsync();
        Loaded += async (_, _) => await RefreshAsync();
    }

    public bool SyncRequested { get; private set; }
    public string SelectedResourceKind => (string)((TabItem)_tabs.SelectedItem).Tag;
    private CloudPlaylistSummary? Selected => _resources.SelectedItem is ListBoxItem { Tag: CloudPlaylistSummary item } ? item : null;

    private async Task RefreshAsync()
    {
        var previous = Selected?.PlaylistId ?? (SelectedResourceKind == "playlist" ? _playlist.Id : null);
        await RunAsync(async () =>
        {
            var kind = SelectedResourceKind;
            _catalogue = kind == "playlist" ? await _service.ListCloudPlaylistsAsync() : (await _service.ListDmxSharesAsync()).Where(r => r.ResourceKind == kind).ToList();
            _changes.Observe(_catalogue, _userId);
            if (kind == "playlist") _service.RefreshPlaylistPermissions([_playlist], await _service.ListSharesAsync());
            else _service.RefreshDmxPermissions(_catalogue);
            // A playlist the cloud does not hold yet can only be shared after a sync.
            if (kind == "playlist" && _playlist.Sharing is null && _catalogue.All(r => r.PlaylistId != _playlist.Id))
                SyncRequested = true;
        });
        _canEditTimelines.Visibility = SelectedResourceKind == "playlist" ? Visibility.Visible : Visibility.Collapsed;
        _resources.Items.Clear();
        var pending = new PendingPlaylistInvitationConverter();
        var shared = new SharedPlaylistVisibilityConverter();
        foreach (var item in _catalogue)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = item.IsOwner ? item.Name : $"{item.Name} ({item.OwnerEmail})" } } };
            row.Children.Add(new TextBlock { Text = " • " + DesktopText.Get("Sharing_Pending"), Visibility = (Visibility)pending.Convert(item, typeof(Visibility), null, null!) });
            row.Children.Add(new TextBlock { Text = " • " + DesktopText.Get("Sharing_Shared"), Visibility = (Visibility)shared.Convert(item, typeof(Visibility), null, null!) });
            _resources.Items.Add(new ListBoxItem { Content = row, Tag = item, IsSelected = item.PlaylistId == previous });
        }
        ShowShares();
    }

    private void ShowShares()
    {
        _shares.Children.Clear();
        if (Selected is not { } resource) return;
        foreach (var share in resource.Shares)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(new TextBlock { Text = $"{(resource.IsOwner ? share.RecipientEmail : share.OwnerEmail)} – {share.Status}", MinWidth = 260, VerticalAlignment = VerticalAlignment.Center });
            if (resource.IsOwner && share.Status is "pending" or "accepted")
            {
                var edit = new CheckBox { Content = _canEdit.Content, IsChecked = share.Permissions.CanEditPlaylist, VerticalAlignment = VerticalAlignment.Center };
                var editTimelines = new CheckBox { Content = _canEditTimelines.Content, IsChecked = share.Permissions.CanEditTimelines, Visibility = _canEditTimelines.Visibility, VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(edit);
                row.Children.Add(editTimelines);
                row.Children.Add(ActionButton("Sharing_SavePermissions", share, "permissions", () => new PlaylistSharePermissions(edit.IsChecked == true, editTimelines.IsChecked == true)));
                row.Children.Add(ActionButton("Sharing_Revoke", share, "revoke"));
            }
            else if (!resource.IsOwner && share.Status == "pending")
                row.Children.Add(ActionButton("Sharing_Accept", share, "accept"));
            if (!resource.IsOwner && share.Status is "pending" or "accepted")
                row.Children.Add(ActionButton("Sharing_Leave", share, "leave"));
            _shares.Children.Add(row);
        }
    }

    private Button ActionButton(string key, PlaylistShareResponse share, string action, Func<PlaylistSharePermissions>? permissions = null)
    {
        var button = new Button { Content = DesktopText.Get(key), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += async (_, _) =>
        {
            var chosen = permissions?.Invoke();
            if (chosen is { IsValid: false }) { DialogService.Warning(DesktopText.Get("Sharing_InvalidPermissions"), Title, this); return; }
            if (await RunAsync(() => share.ResourceKind == "playlist"
                    ? _service.ChangeShareAsync(share.Id, action, chosen)
                    : _service.ChangeDmxShareAsync(share, action, chosen?.CanEditPlaylist == true)))
                _changes.RecordChange(action, share.Status, chosen is not null && chosen != share.Permissions);
            await RefreshAsync();
        };
        return button;
    }

    private async Task InviteAsync()
    {
        var email = _email.Text.Trim();
        var permissions = new PlaylistSharePermissions(_canEdit.IsChecked == true, _canEditTimelines.IsChecked == true && SelectedResourceKind == "playlist");
        if (email.Length == 0) { DialogService.Warning(DesktopText.Get("UI_Email_is_required_288e8d80"), Title, this); return; }
        if (!permissions.IsValid) { DialogService.Warning(DesktopText.Get("Sharing_InvalidPermissions"), Title, this); return; }
        var kind = SelectedResourceKind;
        var resourceId = kind == "playlist" ? _playlist.Id : Selected?.PlaylistId;
        if (resourceId is not { } id || SyncRequested && kind == "playlist") { DialogService.Warning(DesktopText.Get("Sharing_SyncFirst"), Title, this); return; }
        var invited = await RunAsync(async () =>
        {
            if (!await _service.SharingRecipientExistsAsync(email)) throw new InvalidOperationException(DesktopText.Format("Sharing_NoAccount", email));
            if (kind == "playlist") await _service.SaveShareAsync(id, email, permissions);
            else await _service.SaveDmxShareAsync(kind, id, email, permissions.CanEditPlaylist);
        });
        if (invited) { _changes.RecordChange("invite"); _email.Clear(); }
        await RefreshAsync();
    }

    /// <summary>Runs one cloud call; a refusal for the plan offers the upgrade, any other failure is shown.</summary>
    private async Task<bool> RunAsync(Func<Task> call)
    {
        try
        {
            await call();
            SyncRequested |= _changes.RequiresSync;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            if (!CloudSyncFailure.GetCode(ex).EndsWith("-403"))
                DialogService.Warning(CloudSyncFailure.Describe(ex), Title, this);
            else if (DialogService.ShowCustom(ex.Message, Title, MessageBoxImage.Information,
                         [new AppDialogButton(DesktopText.Get("UI_Cancel_19766ed6"), MessageBoxResult.Cancel, IsCancel: true), new AppDialogButton(DesktopText.Get("Sharing_Upgrade"), MessageBoxResult.Yes, true, IsDefault: true)],
                         MessageBoxResult.Cancel, this) == MessageBoxResult.Yes)
                _upgradeCommand.Execute(null);
            return false;
        }
    }
}
