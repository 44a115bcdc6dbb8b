/*
 * Code-behind for the main window that turns raw mouse, keyboard and focus events into view-model
 * calls and commands. It reads the MainWindowViewModel from DataContext at each event instead of
 * keeping a reference. Size and position changes are copied into AppSettings, shortcuts go to
 * HandleKeyDown, and clicks on overlay backgrounds close their panels. Active-media sliders get
 * custom seeking that ends in SeekActiveMediaCommand: track clicks jump to the point, thumb drags
 * are committed on mouse up, and arrow, Home and End keys step the position. Closing is silent for
 * an update and otherwise asks for confirmation before stopping playback and shutting down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using LibVLCSharp.Shared;

namespace SoundBoard.App.Views;

public partial class MainWindow : Window
{
    readonly IVideoService _videoService;

    /// <summary>
    /// The view model becomes DataContext right after InitializeComponent, and every handler below
    /// finds it there by type check and does nothing when it is another type.
    /// </summary>
    public MainWindow(MainWindowViewModel vm, IVideoService videoService)
    {
        InitializeComponent();
        DataContext = vm;
        _videoService = videoService;
        Loaded += MainWindow_Loaded;

        KeyDown += MainWindow_KeyDown;
        
        // Захоўваем памер і пазіцію вакна пры змене
        SizeChanged += (s, e) => SaveWindowState();
        LocationChanged += (s, e) => SaveWindowState();
    }

    /// <summary>
    /// Copies Width, Height, Left and Top into AppSettings on every size or location event. It does
    /// nothing when AppSettings is null, and any exception during the copy is caught and ignored.
    /// </summary>
    private void SaveWindowState()
    {
        try
        {
            if (DataContext is MainWindowViewModel vm && vm.AppSettings != null)
            {
                vm.AppSettings.WindowWidth = Width;
                vm.AppSettings.WindowHeight = Height;
                vm.AppSettings.WindowLeft = Left;
                vm.AppSettings.WindowTop = Top;
            }
        }
        catch (Exception)
        {
        }
    }

    void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        VideoView.MediaPlayer = null;
    }

    /// <summary>
    /// Only keys for which HandleKeyDown returns true are marked handled, so all other keys keep
    /// routing normally.
    /// </summary>
    void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            // Shortcut keys must not fire while the settings or config panels are open.
            if (!vm.IsSettingsOpen && !vm.IsConfigPanelOpen)
            {
                if (vm.HandleKeyDown(e.Key, System.Windows.Input.Keyboard.Modifiers))
                {
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Set here and cleared in SearchBox_LostFocus, so the flag tracks whether the search box holds
    /// keyboard focus.
    /// </summary>
    void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.IsSearchBoxFocused = true;
    }

    void SearchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Абнаўляем крыніцу прывязкі, калі губляем фокус,
        // каб тэкст з поля пошуку трапіў у мадэль.
        if (sender is TextBox tb)
        {
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        if (DataContext is MainWindowViewModel vm)
            vm.IsSearchBoxFocused = false;
    }

    void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Walks from the clicked element up through DependencyTree.GetParent, so a click anywhere
    /// inside a TextBox, including its inner parts, leaves focus where it is.
    /// </summary>
    void MainGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Verify active TextBoxes to prevent unintentional focus loss
        for (DependencyObject? dep = e.OriginalSource as DependencyObject; dep != null; dep = DependencyTree.GetParent(dep))
        {
            if (dep is TextBox)
            {
                return;
            }
        }

        // Restore primary focus to window when interacting with empty grid background
        if (System.Windows.Input.Keyboard.FocusedElement is TextBox)
        {
            FocusManager.SetFocusedElement(this, this);
            System.Windows.Input.Keyboard.Focus(this);
        }
    }

    /// <summary>
    /// OriginalSource equals sender only when the click lands on the overlay itself and not on
    /// panel content inside it, so only background clicks close the panel and mark the event
    /// handled.
    /// </summary>
    void SettingsOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource != sender)
            return;
        if (DataContext is MainWindowViewModel vm)
        {
            vm.CloseSettingsCommand?.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Same background-only rule as the settings overlay, closing the account panel instead.
    /// </summary>
    void AccountOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource != sender)
            return;
        if (DataContext is MainWindowViewModel vm)
        {
            vm.CloseAccountPanelCommand?.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens the button's ContextMenu on an ordinary click, anchored below the button; nothing
    /// happens when the button has no menu.
    /// </summary>
    void MoveSelectedButtonsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu == null)
            return;

        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }


    /// <summary>
    /// The button's Tag is the command parameter, so each button acts on the item it is bound to;
    /// the stop handler below works the same way.
    /// </summary>
    void PauseActiveMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is Button btn)
        {
            vm.PauseActiveMediaCommand?.Execute(btn.Tag);
        }
    }

    void StopActiveMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is Button btn)
        {
            vm.StopActiveMediaCommand?.Execute(btn.Tag);
        }
    }

    /// <summary>
    /// A press on the thumb only sets IsDraggingSeek and leaves the drag to the slider, and
    /// ActiveMediaSlider_PreviewMouseUp commits the final value. A press on the track jumps
    /// straight to the clicked point and seeks. Marking it handled keeps the slider's own track
    /// handling from moving the value again.
    /// </summary>
    void ActiveMediaSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || sender is not Slider slider || slider.Tag is not ActiveMediaItemViewModel itemVm)
            return;

        slider.Focus();

        if (IsFromThumb(e.OriginalSource))
        {
            // Let the native slider thumb handle the drag
            itemVm.IsDraggingSeek = true;
            return;
        }

        if (TryGetSliderValueFromMouse(slider, e, out var targetValue))
        {
            slider.SetCurrentValue(Slider.ValueProperty, targetValue);
            itemVm.PositionSeconds = targetValue;
            itemVm.IsDraggingSeek = false;
            vm.SeekActiveMediaCommand?.Execute(itemVm);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Commits the slider's current value when the button is released and clears IsDraggingSeek.
    /// </summary>
    void ActiveMediaSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is Slider slider && slider.Tag is ActiveMediaItemViewModel itemVm)
        {
            itemVm.PositionSeconds = slider.Value;
            itemVm.IsDraggingSeek = false;
            vm.SeekActiveMediaCommand?.Execute(itemVm);
        }
    }

    /// <summary>
    /// Arrow, Home and End keys seek at once; any other key passes through unhandled because
    /// TryApplyKeyboardSeek returns false for it.
    /// </summary>
    void ActiveMediaSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || sender is not Slider slider || slider.Tag is not ActiveMediaItemViewModel itemVm)
            return;

        if (!TryApplyKeyboardSeek(slider, e.Key, out var value))
            return;

        slider.SetCurrentValue(Slider.ValueProperty, value);
        itemVm.PositionSeconds = value;
        vm.SeekActiveMediaCommand?.Execute(itemVm);
        e.Handled = true;
    }

    /// <summary>
    /// Left and Right step by 5 seconds, or 30 with Shift held, and Home and End jump to the ends.
    /// A NaN or infinite result falls back to Minimum, then the value is clamped. For example, at
    /// 100 with Maximum 120, Shift+Right gives 130, which is clamped to 120.
    /// </summary>
    static bool TryApplyKeyboardSeek(Slider slider, Key key, out double newValue)
    {
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 30d : 5d;
        newValue = slider.Value;

        switch (key)
        {
            case Key.Left:
                newValue -= step;
                break;
            case Key.Right:
                newValue += step;
                break;
            case Key.Home:
                newValue = slider.Minimum;
                break;
            case Key.End:
                newValue = slider.Maximum;
                break;
            default:
                return false;
        }

        if (double.IsNaN(newValue) || double.IsInfinity(newValue))
        {
            newValue = slider.Minimum;
        }

        newValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
        return true;
    }

    /// <summary>
    /// Maps the click's X offset linearly onto the range: on a 200-pixel slider from 0 to 60, X 50
    /// gives relative 0.25 and value 15. Returns false and keeps the current value when the slider
    /// has no width or Maximum is not finite or not above Minimum.
    /// </summary>
    static bool TryGetSliderValueFromMouse(Slider slider, MouseButtonEventArgs e, out double value)
    {
        value = slider.Value;
        if (slider.ActualWidth <= 0 || double.IsNaN(slider.Maximum) || double.IsInfinity(slider.Maximum) || slider.Maximum <= slider.Minimum)
            return false;

        var point = e.GetPosition(slider);
        var relative = Math.Max(0, Math.Min(1, point.X / slider.ActualWidth));
        value = slider.Minimum + (slider.Maximum - slider.Minimum) * relative;
        value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        return true;
    }

    /// <summary>
    /// True if the source or any ancestor is a Thumb, so clicks on the thumb's inner visuals count
    /// as thumb clicks.
    /// </summary>
    static bool IsFromThumb(object? originalSource)
    {
        if (originalSource is not DependencyObject dep)
            return false;

        while (dep != null)
        {
            if (dep is System.Windows.Controls.Primitives.Thumb)
            {
                return true;
            }

            dep = DependencyTree.GetParent(dep);
        }

        return false;
    }


    /// <summary>
    /// An update close skips the prompt and neither cancels nor calls Shutdown. Otherwise the
    /// prompt defaults to No, and No cancels the close. Yes stops playback, waits 100 ms on the UI
    /// thread, closes the secondary window and calls Shutdown(0), which is also called if any of
    /// those steps throw.
    /// </summary>
    void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && vm.IsClosingForUpdate)
        {
            System.Diagnostics.Debug.WriteLine($"MainWindow_Closing: IsClosingForUpdate = {vm.IsClosingForUpdate}");
            // Аўтаматычнае закрыццё для абнаўлення (без спытання)
            try
            {
                System.Diagnostics.Debug.WriteLine("MainWindow_Closing: Stopping VLC...");
                vm.StopCommand?.Execute(null);
                System.Threading.Thread.Sleep(100);
                System.Diagnostics.Debug.WriteLine("MainWindow_Closing: Closing secondary window...");
                var service = App.Services?.GetService(typeof(ISecondaryWindowService)) as ISecondaryWindowService;
                service?.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"MainWindow_Closing: Error during auto-close: {ex.Message}");
            }
            return;
        }

        var result = DialogService.Show(
            DesktopText.Get("UI_Are_you_sure_you_want_15b52e9b"),
            DesktopText.Get("UI_Confirm_Exit_148b1405"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (result == MessageBoxResult.No)
        {
            e.Cancel = true;
        }
        else
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("MainWindow_Closing: User confirmed close. Stopping VLC...");
                if (DataContext is MainWindowViewModel closingVm)
                {
                    closingVm.StopCommand?.Execute(null);
                }
                System.Threading.Thread.Sleep(100);
                System.Diagnostics.Debug.WriteLine("MainWindow_Closing: Closing secondary window...");
                var service = App.Services?.GetService(typeof(ISecondaryWindowService)) as ISecondaryWindowService;
                service?.Close();
                System.Diagnostics.Debug.WriteLine("MainWindow_Closing: Calling Application.Shutdown");
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"MainWindow_Closing: Error during closing: {ex.Message}");
                Application.Current.Shutdown(0);
            }
        }
    }
}
