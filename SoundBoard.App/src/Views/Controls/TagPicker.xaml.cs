/*
 * A WPF tag picker that filters a source list of tags by the editor text, shows the matches in a
 * popup, and raises TagChosen when the user commits one. Typing restarts a 180 ms debounce timer
 * whose tick refreshes the list and may open it, while changes to the source, the selection or the
 * selected collection refresh it without opening. Tags already selected, compared in normalized
 * form ignoring case, are kept out of the suggestions and cannot be committed again. Escape,
 * Enter, the arrow keys and a mouse-up on a list item drive the popup and commits.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls;

public partial class TagPicker
{
    public static readonly DependencyProperty TagsSourceProperty = DependencyProperty.Register(
        nameof(TagsSource), typeof(IEnumerable<string>), typeof(TagPicker), new PropertyMetadata(null, SourceChanged));
    public static readonly DependencyProperty SelectedTagsProperty = DependencyProperty.Register(
        nameof(SelectedTags), typeof(IEnumerable<string>), typeof(TagPicker), new PropertyMetadata(null, SelectedTagsChanged));
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(TagPicker), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty AllowNewTagsProperty = DependencyProperty.Register(
        nameof(AllowNewTags), typeof(bool), typeof(TagPicker), new PropertyMetadata(false));

    public IEnumerable<string>? TagsSource { get => (IEnumerable<string>?)GetValue(TagsSourceProperty); set => SetValue(TagsSourceProperty, value); }
    public IEnumerable<string>? SelectedTags { get => (IEnumerable<string>?)GetValue(SelectedTagsProperty); set => SetValue(SelectedTagsProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool AllowNewTags { get => (bool)GetValue(AllowNewTagsProperty); set => SetValue(AllowNewTagsProperty, value); }
    public event EventHandler<TagChosenEventArgs>? TagChosen;

    /// <summary>
    /// Editor_TextChanged restarts this timer, so a refresh runs once, 180 ms after the last
    /// keystroke.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    public TagPicker()
    {
        InitializeComponent();
        // RefreshSuggestions stops the timer itself, so each pause in typing produces a single
        // tick.
        _timer.Tick += (_, _) => RefreshSuggestions(true);
        Unloaded += (_, _) => { _timer.Stop(); SuggestionsPopup.IsOpen = false; };
        // A full focus loss closes the dropdown. Moving between the
        // editor and suggestion list keeps the current dropdown state instead of reopening it.
        LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Runs through the dispatcher so focus has settled on its new target before this
            // control checks whether it still holds focus.
            if (!IsKeyboardFocusWithin && !SuggestionsList.IsKeyboardFocusWithin) SuggestionsPopup.IsOpen = false;
        });
    }

    private static void SourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var picker = (TagPicker)sender;
        // Skips the refresh when the property changes before the named list exists.
        if (picker.SuggestionsList != null) picker.RefreshSuggestions(false);
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        _timer.Stop();
        _timer.Start();
    }

    private static void SelectedTagsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var picker = (TagPicker)sender;
        // Moves the weak collection handler from the old collection to the new one, so in-place
        // adds and removes also refresh the suggestions; a plain sequence refreshes only when the
        // property is reassigned.
        if (e.OldValue is INotifyCollectionChanged oldCollection) CollectionChangedEventManager.RemoveHandler(oldCollection, picker.SelectionChanged);
        if (e.NewValue is INotifyCollectionChanged newCollection) CollectionChangedEventManager.AddHandler(newCollection, picker.SelectionChanged);
        if (picker.SuggestionsList != null) picker.RefreshSuggestions(false);
    }

    private void SelectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshSuggestions(false);
    private HashSet<string> SelectedTagNames() => new((SelectedTags ?? []).Select(ButtonTags.Normalize), StringComparer.OrdinalIgnoreCase);
    private void RefreshSuggestions(bool open)
    {
        _timer.Stop();
        // Example: query "dr", source ["Drums","Bass","Drone"], selected ["drums"] gives
        // ["Drone"]. An empty query matches every unselected tag, and at most 50 are shown.
        var query = Editor.Text.Trim();
        var selected = SelectedTagNames();
        // Suggestions are selected-aware, so already chosen labels are hidden until they are removed from the token view.
        SuggestionsList.ItemsSource = (TagsSource ?? []).Where(tag => !selected.Contains(ButtonTags.Normalize(tag)) && tag.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(50).ToArray();
        // Clears the highlight so a later Enter commits the typed text unless an arrow key picks
        // an item.
        SuggestionsList.SelectedIndex = -1;
        if (SuggestionsList.Items.Count == 0) SuggestionsPopup.IsOpen = false;
        // Only an explicit open request may pop the dropdown outside the input control, so
        // programmatic pre-selection and button-less refreshes do not reopen the collection.
        else if (open && IsKeyboardFocusWithin) SuggestionsPopup.IsOpen = true;
    }

    private void Editor_GotFocus(object sender, KeyboardFocusChangedEventArgs e) => RefreshSuggestions(true);

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Captured before Focus, because focusing the editor raises GotFocus, which may open the
        // popup; the toggle uses the state from before the click.
        var open = SuggestionsPopup.IsOpen;
        Editor.Focus();
        RefreshSuggestions(false);
        SuggestionsPopup.IsOpen = !open && SuggestionsList.Items.Count > 0;
    }
    private void Clear_Click(object sender, RoutedEventArgs e) { SetCurrentValue(TextProperty, ""); Editor.Focus(); RefreshSuggestions(true); }

    // Enter first resolves against the highlighted suggestion, then case-insensitive existing tags. Unknown
    // text is accepted only when AllowNewTags is enabled; a selected tag is never duplicated.
    private void Commit(string? candidate)
    {
        var tag = ButtonTags.Normalize(candidate);
        // Ignores input that is empty after normalizing and any tag that is already selected.
        if (tag.Length == 0 || SelectedTagNames().Contains(tag)) return;
        // Example: typed "drums" with "Drums" in the source raises "Drums", keeping the source's
        // spelling; without a match the normalized text is used only if AllowNewTags is set.
        var match = TagsSource?.FirstOrDefault(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        if (match == null && !AllowNewTags) return;
        TagChosen?.Invoke(this, new(match ?? tag));
        SetCurrentValue(TextProperty, "");
        Editor.Focus(); _timer.Stop(); SuggestionsPopup.IsOpen = false;
    }

    private void Editor_KeyDown(object sender, KeyEventArgs e)
    {
        // On Enter, a pending refresh runs first; it clears any highlight left from the outdated
        // list, so the typed text is committed.
        if (e.Key == Key.Escape) { _timer.Stop(); SuggestionsPopup.IsOpen = false; e.Handled = true; }
        else if (e.Key == Key.Enter) { if (_timer.IsEnabled) RefreshSuggestions(false); Commit(SuggestionsList.SelectedItem as string ?? Editor.Text); e.Handled = true; }
        else if (e.Key is Key.Down or Key.Up)
        {
            // Arrow navigation is an explicit suggestion interaction, so filter synchronously before
            // changing the highlight. Otherwise an idle popup would either ignore Down or move Up into a stale hidden list.
            if (_timer.IsEnabled || !SuggestionsPopup.IsOpen) RefreshSuggestions(true);
            if (SuggestionsList.Items.Count > 0)
            {
                // Example: with three items, Down from -1 selects 0, Up from -1 clamps to 0, and
                // Down on index 2 stays at 2.
                SuggestionsList.SelectedIndex = Math.Clamp(SuggestionsList.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, SuggestionsList.Items.Count - 1);
                SuggestionsList.ScrollIntoView(SuggestionsList.SelectedItem);
            }
            e.Handled = true;
        }
    }

    private void Suggestions_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element to its ListBoxItem; clicks on the scrollbar or on empty space
        // find no item and are left unhandled.
        if (ItemsControl.ContainerFromElement(SuggestionsList, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: string tag }) { Commit(tag); e.Handled = true; }
    }
}
