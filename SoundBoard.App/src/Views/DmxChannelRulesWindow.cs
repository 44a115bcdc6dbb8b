/*
 * Shows a modal grid for editing copies of a channel's function rules. Apply commits any pending
 * edits, replaces the channel's rule list with the edited copies, and closes the window with a
 * true result. Closing it any other way leaves the channel's rules untouched.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

/// <summary>
/// Edits a channel's conditional function rules on copies; Apply writes them back and the profile
/// window checks them when it saves.
/// </summary>
public sealed class DmxChannelRulesWindow : Window
{
    public DmxChannelRulesWindow(DmxModeDraft mode, DmxChannelDraft channel)
    {
        Title = $"{mode.Name} / {channel.Name}";
        Width = 640;
        Height = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        var rules = new ObservableCollection<DmxFunctionRule>(channel.Rules.Select(r => r.Copy()));
        var grid = new DataGrid { ItemsSource = rules, CanUserAddRows = true, CanUserDeleteRows = true };
        var apply = new Button { Content = DesktopText.Get("UI_Apply_31e392d1") };
        apply.Click += (_, _) =>
        {
            // The cell is committed before the row so that a value still being typed reaches its
            // rule. If either commit fails, the window stays open and the channel is unchanged.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
            channel.Rules = rules.ToList();
            DialogResult = true;
        };
        Content = DmxProfileSelectionWindow.Shell(grid, apply);
    }
}
