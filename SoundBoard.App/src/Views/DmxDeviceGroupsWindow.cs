using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>Shows a board's show-group selection (names from the library's group tracks) and writes the changed choice back.</summary>
public sealed class DmxDeviceGroupsWindow : EspCommandWindow
{
    private readonly EspDeviceGroups groups;
    private readonly DmxLibraryService library;
    private readonly CheckBox allGroups = new() { Content = DesktopText.Get("DMX_GroupsAll"), Margin = new Thickness(0, 0, 0, 6) };
    private readonly CheckBox includeFree = new() { Content = DesktopText.Get("DMX_GroupsIncludeFree"), Margin = new Thickness(0, 0, 0, 6) };
    private readonly ListBox list = new() { MinHeight = 160, Margin = new Thickness(0, 6, 0, 0) };
    private EspGroupSelection? selection;

    public DmxDeviceGroupsWindow(IEspDmxDeviceService service, EspDmxDevice device, DmxLibraryService library)
    {
        groups = new EspDeviceGroups(service, device, null);
        this.library = library;
        Title = DesktopText.Get("DMX_GroupsTitle") + " — " + device.Name;
        Width = 520; Height = 520; MinWidth = 400; MinHeight = 360;
        var top = new StackPanel { Children = { allGroups, includeFree } };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(list);
        allGroups.Checked += (_, _) => list.IsEnabled = false;
        allGroups.Unchecked += (_, _) => list.IsEnabled = true;
        Add("DMX_CoreRefresh", Read);
        Add("DMX_GroupsSave", Save);
        Loaded += async (_, _) => await Run(Read);
    }

    private async Task Read()
    {
        selection = await groups.ReadAsync(lifetime.Token);
        var names = new Dictionary<Guid, string>();
        // Names only label the rows; an unreadable library leaves the ids.
        try { foreach (var track in library.List().SelectMany(e => e.Timeline.Tracks).Where(t => t.IsGroup)) names.TryAdd(track.Id, track.Name); } catch { }
        list.Items.Clear();
        foreach (var id in selection.Available)
            list.Items.Add(new CheckBox { Content = names.GetValueOrDefault(id, id.ToString("N")), Tag = id, IsChecked = selection.Enabled.Contains(id) });
        allGroups.IsChecked = selection.AllGroups;
        includeFree.IsChecked = selection.IncludeFree;
        status.Text = DesktopText.Get("DMX_CoreOnline");
    }

    private async Task Save()
    {
        if (selection is null) return;
        await groups.WriteAsync(selection with
        {
            AllGroups = allGroups.IsChecked == true,
            IncludeFree = includeFree.IsChecked == true,
            Enabled = [.. list.Items.Cast<CheckBox>().Where(c => c.IsChecked == true).Select(c => (Guid)c.Tag)],
        }, lifetime.Token);
        await Read();
        status.Text = DesktopText.Get("DMX_CoreConfirmed");
    }
}
