/*
 * Filters by tags and tracks search-box focus for the main view model. Chosen tags from the picker
 * in the popup are added to the filter, and each remove button takes its own tag back out. Every
 * handler acts only when DataContext is the main view model. TagChosenEventArgs carries the chosen
 * tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SoundBoard.App.Views.Controls;

public partial class TagFilterView : UserControl
{
    public TagFilterView()
    {
        InitializeComponent();
    }

    private void TagsPopup_Opened(object sender, EventArgs e)
    {
        // The catalogue follows the buttons' tags, so it is read again each time the popup opens.
        TagInput.GetBindingExpression(TagPicker.TagsSourceProperty)?.UpdateTarget();
        // Focus is queued on the dispatcher so it runs after the popup has opened, and is skipped
        // if the popup has closed by then.
        TagInput.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (TagsPopup.IsOpen)
                ((TextBox)TagInput.FindName("Editor")).Focus();
        }));
    }

    private void TagInput_TagChosen(object sender, TagChosenEventArgs e)
    {
        if (DataContext is ViewModels.MainWindowViewModel viewModel)
            viewModel.SetTagFilter(e.Tag, true);
    }

    private void Search_GotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is ViewModels.MainWindowViewModel viewModel)
            viewModel.IsSearchBoxFocused = true;
    }

    private void Search_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is ViewModels.MainWindowViewModel viewModel)
            viewModel.IsSearchBoxFocused = false;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MainWindowViewModel viewModel &&
            ((FrameworkElement)sender).DataContext is string tag)
        {
            viewModel.SetTagFilter(tag, false);
        }
    }
}

/// <summary>
/// Carries the single tag string the picker reports as chosen.
/// </summary>
public sealed class TagChosenEventArgs : EventArgs
{
    public string Tag { get; }

    public TagChosenEventArgs(string tag)
    {
        Tag = tag;
    }
}
