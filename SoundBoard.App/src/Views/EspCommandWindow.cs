using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>
/// Base of the plain board dialogs (batch upload, show groups, firmware): a body above command buttons that run one
/// at a time and a status line, and a token cancelled when the window closes.
/// </summary>
public abstract class EspCommandWindow : Window
{
    protected readonly CancellationTokenSource lifetime = new();
    protected readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
    protected readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    protected readonly StackPanel bottom = new();
    protected readonly DockPanel root = new() { Margin = new Thickness(20) };

    protected EspCommandWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = root;
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(actions);
        bottom.Children.Add(status);
        root.Children.Add(bottom);
        Closed += (_, _) => lifetime.Cancel();
    }

    protected void Add(string key, Func<Task> operation)
    {
        var button = new Button { Content = DesktopText.Get(key), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) };
        button.Click += async (_, _) => await Run(operation);
        actions.Children.Add(button);
    }

    protected async Task Run(Func<Task> operation)
    {
        if (!actions.IsEnabled) return;
        actions.IsEnabled = false;
        try { await operation(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!lifetime.IsCancellationRequested) status.Text = DmxDeviceTimelinesWindow.Error(ex) + "\n" + ex.Message; }
        finally { actions.IsEnabled = true; }
    }
}
