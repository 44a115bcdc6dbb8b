/*
 * Code-behind for the main window that passes user input to the MainWindowViewModel held in
 * DataContext, and does nothing in most handlers when DataContext is not that view model. Each
 * resize or move copies the window bounds into AppSettings. Key presses go to the view model
 * unless a text input has focus or a panel is open. Active-media sliders turn clicks, drags and
 * arrow keys into PositionSeconds plus a seek command. Closing asks for confirmation unless an
 * update is closing the app, then stops playback, closes the secondary window and shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;
using SoundBoard.App.Views.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace SoundBoard.App.Views;

public partial class MainWindow
{
    private readonly IVideoService _videoService;
    
    /// <summary>
    /// The view model set as DataContext here is what every later handler casts back to. Both
    /// SizeChanged and LocationChanged save state, so AppSettings follows every resize and every
    /// move.
    /// </summary>
    public MainWindow(MainWindowViewModel vm, IVideoService videoService)
    {
        InitializeComponent();
        DataContext = vm;
        _videoService = videoService;
        
        Loaded += MainWindow_Loaded;
        PreviewKeyDown += MainWindow_KeyDown;
        SizeChanged += (s, e) =>
        {
            SaveWindowState();
        };
        LocationChanged += (s, e) =>
        {
            SaveWindowState();
        };
    }
    
    /// <summary>
    /// Writes the current Width, Height, Left and Top into AppSettings and skips the write when
    /// AppSettings is null. Any exception is caught and ignored, so the size and move events never
    /// fail because of this method.
    /// </summary>
    private void SaveWindowState()
    {
        try
        {
            if (DataContext is MainWindowViewModel vm && vm.AppSettings is not null)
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

    private void EditSelectedButtonTimings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.EditSelectedButtonTimings();
        }
    }
    
    private void ButtonTagInput_TagChosen(object? sender, TagChosenEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            // Passing true applies the tag the input reports.
            vm.SetButtonTag(e.Tag, true);
        }
    }

    private void RemoveButtonTag_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's DataContext is the tag string it stands for, and passing false takes
        // that tag off.
        if (DataContext is MainWindowViewModel vm && ((FrameworkElement)sender).DataContext is string tag)
        {
            vm.SetButtonTag(tag, false);
        }
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        VideoView.MediaPlayer = null;
    }
    
    /// <summary>
    /// Wired to PreviewKeyDown, so the window sees keys before child controls do. Text boxes,
    /// password boxes and combo boxes keep their keys so typing never fires shortcuts.
    /// </summary>
    private void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        var focusedElement = Keyboard.FocusedElement;
        if (focusedElement is TextBoxBase || focusedElement is PasswordBox || focusedElement is ComboBox)
        {
            return;
        }

        if (DataContext is MainWindowViewModel vm && !vm.IsSettingsOpen && !vm.IsConfigPanelOpen && !vm.IsAccountPanelOpen)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. For
            // example, Alt+F arrives as Key.System with SystemKey F, so the view model receives F.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only keys the view model reports as used are marked handled, so other keys still
            // reach the focused control.
            if (vm.HandleKeyDown(key, Keyboard.Modifiers))
            {
                e.Handled = true;
            }
        }
    }
    
    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.IsSearchBoxFocused = true;
        }
    }
    
    private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            // Forces the search text into the view model before IsSearchBoxFocused is cleared.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        
        if (DataContext is MainWindowViewModel vm)
        {
            vm.IsSearchBoxFocused = false;
        }
    }
    
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Climbs from the clicked element until GetParent returns null. A click inside a TextBox
    /// leaves focus alone. A click elsewhere while a TextBox has focus moves focus to the window,
    /// so the box raises LostFocus and MainWindow_KeyDown stops skipping keys.
    /// </summary>
    private void MainGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var hit = e.OriginalSource as DependencyObject;
        while (hit is not null)
        {
            if (hit is TextBox)
            {
                return;
            }

            hit = DependencyTree.GetParent(hit);
        }

        if (Keyboard.FocusedElement is TextBox)
        {
            // SetFocusedElement sets logical focus in the window's focus scope, and Keyboard.Focus
            // moves keyboard focus.
            FocusManager.SetFocusedElement(this, this);
            Keyboard.Focus(this);
        }
    }

    private void SettingsOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource equals the overlay only when the backdrop itself was clicked. Clicks
        // inside the panel on top of it keep the panel open.
        if (e.OriginalSource != sender)
        {
            return;
        }

        if (DataContext is MainWindowViewModel vm)
        {
            vm.CloseSettingsCommand?.Execute(null);
            e.Handled = true;
        }
    }

    private void AccountOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource != sender)
        {
            return;
        }

        if (DataContext is MainWindowViewModel vm)
        {
            vm.CloseAccountPanelCommand?.Execute(null);
            e.Handled = true;
        }
    }

    private void MoveSelectedButtonsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        // Opens the button's context menu on a normal click and places it below the button.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    private void PauseActiveMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (sender is Button button)
        {
            // The button's Tag becomes the command parameter.
            vm.PauseActiveMediaCommand?.Execute(button.Tag);
        }
    }

    private void StopActiveMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (sender is Button button)
        {
            vm.StopActiveMediaCommand?.Execute(button.Tag);
        }
    }

    /// <summary>
    /// A press on the thumb only sets IsDraggingSeek, and the mouse-up handler seeks when the drag
    /// ends. A press on the track jumps straight to the clicked point. For example, width 200,
    /// Minimum 0, Maximum 120 and a click at X = 50 give ratio 0.25 and 30 seconds.
    /// </summary>
    private void ActiveMediaSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || sender is not Slider slider || slider.Tag is not ActiveMediaItemViewModel item)
        {
            return;
        }

        // Taking focus lets arrow keys reach ActiveMediaSlider_PreviewKeyDown afterwards.
        slider.Focus();
        if (IsFromThumb(e.OriginalSource))
        {
            item.IsDraggingSeek = true;
            return;
        }

        if (TryGetSliderValueFromMouse(slider, e, out var newValue))
        {
            // SetCurrentValue changes Value without replacing a binding on it.
            slider.SetCurrentValue(Slider.ValueProperty, newValue);
            item.PositionSeconds = newValue;
            item.IsDraggingSeek = false;
            vm.SeekActiveMediaCommand?.Execute(item);
            // Marking the event handled stops the slider's own track handling from moving the
            // value again.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ends a drag or a click by writing the slider's final value, clearing the drag flag and
    /// seeking.
    /// </summary>
    private void ActiveMediaSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (sender is Slider slider && slider.Tag is ActiveMediaItemViewModel item)
        {
            item.PositionSeconds = slider.Value;
            item.IsDraggingSeek = false;
            vm.SeekActiveMediaCommand?.Execute(item);
        }
    }

    private void ActiveMediaSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || sender is not Slider slider || slider.Tag is not ActiveMediaItemViewModel item)
        {
            return;
        }

        if (!TryApplyKeyboardSeek(slider, e.Key, out var targetValue))
        {
            return;
        }

        slider.SetCurrentValue(Slider.ValueProperty, targetValue);
        item.PositionSeconds = targetValue;
        vm.SeekActiveMediaCommand?.Execute(item);
        e.Handled = true;
    }

    /// <summary>
    /// Left and Right move 5 seconds, or 30 with Shift. Home and End jump to the ends, and other
    /// keys return false so the slider handles them normally. For example, Value 10 with Minimum 0
    /// and Shift+Left gives -20, which is clamped to 0.
    /// </summary>
    private static bool TryApplyKeyboardSeek(Slider slider, Key key, out double newValue)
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

        // A NaN or infinite result falls back to Minimum before clamping.
        if (double.IsNaN(newValue) || double.IsInfinity(newValue))
        {
            newValue = slider.Minimum;
        }

        newValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
        return true;
    }

    private static bool TryGetSliderValueFromMouse(Slider slider, MouseButtonEventArgs e, out double value)
    {
        value = slider.Value;
        // A zero width would divide by zero, and a Maximum not above Minimum leaves no range.
        // Returning false leaves the event unhandled.
        if (slider.ActualWidth <= 0 || double.IsNaN(slider.Maximum) || double.IsInfinity(slider.Maximum) || slider.Maximum <= slider.Minimum)
        {
            return false;
        }

        var position = e.GetPosition(slider);
        // The ratio is clamped to 0–1, so presses just outside the track map to the ends.
        var ratio = Math.Max(0d, Math.Min(1d, position.X / slider.ActualWidth));
        value = slider.Minimum + ((slider.Maximum - slider.Minimum) * ratio);
        value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        return true;
    }

    /// <summary>
    /// Walks up the ancestors so a press on any part inside the Thumb counts as a thumb press.
    /// </summary>
    private static bool IsFromThumb(object originalSource)
    {
        var current = originalSource as DependencyObject;
        while (current is not null)
        {
            if (current is Thumb)
            {
                return true;
            }

            current = DependencyTree.GetParent(current);
        }

        return false;
    }

    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // When an update is closing the app, no confirmation is asked and the close goes ahead.
        if (DataContext is MainWindowViewModel vmForUpdateCheck && vmForUpdateCheck.IsClosingForUpdate)
        {
            try
            {
                vmForUpdateCheck.StopCommand?.Execute(null);
                Thread.Sleep(100);
                // Resolved from App.Services at close time, and skipped when no service is
                // registered.
                var secondaryWindowService = App.Services?.GetService(typeof(ISecondaryWindowService)) as ISecondaryWindowService;
                secondaryWindowService?.Close();
            }
            catch (Exception)
            {
            }
            return;
        }

        // These keys are resolved through DesktopText.Get.
        const string confirmationMessage = "UI_Are_you_sure_you_want_15b52e9b";
        const string confirmTitle = "UI_Confirm_Exit_148b1405";

        // The dialog defaults to No, so dismissing it cancels the close.
        var result = DialogService.Show(
            DesktopText.Get(confirmationMessage),
            DesktopText.Get(confirmTitle),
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
                if (DataContext is MainWindowViewModel vm)
                {
                    vm.StopCommand?.Execute(null);
                }
                
                Thread.Sleep(100);
                
                var secondaryWindowService = App.Services?.GetService(typeof(ISecondaryWindowService)) as ISecondaryWindowService;
                secondaryWindowService?.Close();
                
                // Shutdown ends the whole application, not only this window. The catch below also
                // calls it, so the app exits even when stopping playback fails.
                Application.Current.Shutdown(0);
            }
            catch (Exception)
            {
                Application.Current.Shutdown(0);
            }
        }
    }
}
