using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>The cloud library's revisions, newest first; Restore closes it with the chosen revision.</summary>
public sealed class CloudRevisionsWindow : Window
{
    public CloudRevisionsWindow(IEnumerable<CloudRevision> revisions)
    {
        Title = DesktopText.Get("History_Title");
        Width = 520;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new ListBox();
        foreach (var revision in revisions)
            list.Items.Add(new ListBoxItem { Tag = revision, Content = new TextBlock { Text = $"{revision.Heading}\n{revision.Date} · {revision.DeviceName}\n{revision.Contents}" } });
        var restore = new Button { Content = DesktopText.Get("History_Restore"), IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        list.SelectionChanged += (_, _) => restore.IsEnabled = list.SelectedItem is ListBoxItem { Tag: CloudRevision { IsCurrent: false } };
        restore.Click += (_, _) =>
        {
            SelectedRevision = (CloudRevision)((ListBoxItem)list.SelectedItem).Tag;
            DialogResult = true;
        };
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(restore, Dock.Bottom);
        root.Children.Add(restore);
        root.Children.Add(list);
        Content = root;
    }

    public CloudRevision? SelectedRevision { get; private set; }
}
