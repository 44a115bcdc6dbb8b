/*
 * Two value converters turn a cloud playlist summary into a Visibility for sharing badges, and a
 * dialog built in code collects a group name. On Save, the dialog checks the name against a
 * caller-supplied availability test and only then exposes the trimmed name through GroupName.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using SoundBoard.App.ViewModels;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.Auth;

namespace SoundBoard.App.Views;

public sealed class PendingPlaylistInvitationConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Visible only for a playlist the user does not own that has at least one share with status
    /// "pending"; any other value, including null, collapses.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => (value is SoundBoard.Auth.CloudPlaylistSummary playlist && !playlist.IsOwner && playlist.Shares.Any(s => s.Status == "pending")) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// Binding.DoNothing leaves the source untouched, so these bindings act one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}

public sealed class SharedPlaylistVisibilityConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Unlike the converter above, this ignores ownership: any pending or accepted share shows it,
    /// and shares in only other states collapse it.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is SoundBoard.Auth.CloudPlaylistSummary p && p.Shares.Any(s => s.Status is "pending" or "accepted") ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}

public sealed class PlaylistGroupNameDialog : Window
{
    public string GroupName { get; private set; } = "";
    public TextBox NameInput { get; }
    public Button SaveButton { get; }
    public TextBlock ErrorLabel { get; }

    /// <summary>
    /// An empty current name selects the Add title and anything else the Edit title. The brush and
    /// style lookups use FindResource, which throws if a key cannot be found.
    /// </summary>
    public PlaylistGroupNameDialog(string current, Func<string, bool> available)
    { Title = DesktopText.Get(current.Length == 0 ? "Groups_Add" : "Groups_Edit"); Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = (System.Windows.Media.Brush)FindResource("BrushSurface"); Foreground = (System.Windows.Media.Brush)FindResource("BrushText");
        var root = new StackPanel { Margin = new Thickness(20) }; Content = root;
        root.Children.Add(new TextBlock { Text = DesktopText.Get("Groups_Name"), Margin = new Thickness(0, 0, 0, 8) });
        NameInput = new TextBox { Text = current, MaxLength = 100, MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center }; root.Children.Add(NameInput);
        ErrorLabel = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }; root.Children.Add(ErrorLabel);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) }; root.Children.Add(buttons);
        // IsCancel lets Escape close the dialog without setting GroupName, and IsDefault on Save
        // lets Enter run the check below.
        buttons.Children.Add(new Button { Content = DesktopText.Get("UI_Cancel_19766ed6"), IsCancel = true, Style = (System.Windows.Style)FindResource("DefaultButton"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) });
        SaveButton = new Button { Content = DesktopText.Get("UI_Save_1509f561"), IsDefault = true, Style = (System.Windows.Style)FindResource("DefaultButton"), Padding = new Thickness(16, 8, 16, 8) }; buttons.Children.Add(SaveButton);
        // For example, "  Live Set " is trimmed to "Live Set" and passed to available. If
        // available returns false, or the trimmed text is empty, the error shows and focus returns
        // with the dialog still open. Otherwise, setting DialogResult closes a dialog shown with
        // ShowDialog.
        SaveButton.Click += (_, _) => { var name = NameInput.Text.Trim(); if (name.Length == 0 || !available(name)) { ErrorLabel.Text = DesktopText.Get("Groups_InvalidName"); NameInput.Focus(); return; } GroupName = name; DialogResult = true; };
        // Any edit clears a stale error, so the label only reflects the last rejected attempt.
        NameInput.TextChanged += (_, _) => ErrorLabel.Text = "";
        Loaded += (_, _) => { NameInput.Focus(); NameInput.SelectAll(); };
    }
}
