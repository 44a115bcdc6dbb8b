/*
 * Edits the keyframes of a DMX timeline segment in a dialog, working on the copy exposed as
 * Result. A list of keyframes sits on the left, and an editor on the right offers channel sliders
 * and per-channel curve pickers for the selected keyframe. A preview bar holds a play button, a
 * time slider and a time label, and it samples Result to drive the smart controls and an optional
 * preview callback. Commit writes the editor controls back into the selected keyframe. It runs
 * before every selection change, time edit, add, remove, playback start and Apply, so controls and
 * Result stay in step.
 */
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using SoundBoard.App.Views.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace SoundBoard.App.Views;

// Dedicated editor for the keyframes of one DMX timeline segment.
public sealed class DmxKeyframesDialog : Window
{
    /// <summary>
    /// Only channels whose offsets appear in this mode get rows and smart controls; other channels
    /// still pass through Commit unchanged.
    /// </summary>
    private readonly DmxModeDraft _mode;
    private readonly ListBox _list = new() { MinWidth = 150 };
    private readonly StackPanel _channels = new();
    private readonly TextBox _time = new()
    {
        Width = 85,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _error = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.Firebrick
    };
    private readonly DmxSmartControls _smart = new();
    /// <summary>
    /// Sampled state whose values are bound to the sliders; Commit reads it back into _selected,
    /// and it is null while no keyframe is being shown.
    /// </summary>
    private DmxTimelineSegment? _state;
    private DmxKeyframe? _selected;
    /// <summary>
    /// Curve pickers keyed by channel offset; ShowState rebuilds them and Commit reads them.
    /// </summary>
    private readonly Dictionary<int, ComboBox> _curves = [];
    private readonly Action<DmxTimelineSegment>? _preview;
    /// <summary>
    /// Coalesces many value changes into one background refresh; it is cleared when the queued
    /// callback runs.
    /// </summary>
    private bool _motionRefreshPending;
    /// <summary>
    /// Set by the Closed handler so that late timer ticks and queued refreshes do nothing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Normalised position from 0 to 1 along the segment, shared by preview rendering and motion
    /// refresh.
    /// </summary>
    private double _motionTime;
    private readonly Slider _previewSlider = new() { Minimum = 0, ToolTip = DesktopText.Get("UI_Preview_animation_time_090df9fe"), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _previewTime = new() { Text = "0.0 s", Width = 80, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _previewPlay = new();
    private readonly System.Diagnostics.Stopwatch _previewClock = new();
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private double _previewStart;
    /// <summary>
    /// True only while PreviewTick moves the slider, so the slider handler can tell timer updates
    /// from user drags.
    /// </summary>
    private bool _ticking;

    public DmxTimelineSegment Result { get; }

    // Starts or pauses animation playback.
    private void TogglePreview(object sender, RoutedEventArgs e)
    {
        // While playing, one last tick puts the slider on the current time before stopping.
        if (_previewClock.IsRunning)
        {
            PreviewTick(null, EventArgs.Empty);
            PausePreview();
            return;
        }
        // Pending control edits are committed first so playback animates them.
        Commit();
        // Playback from the end restarts at zero; with Duration 4 and the slider at 4, it starts
        // from 0.
        if (_previewSlider.Value >= Result.Duration)
            _previewSlider.Value = 0;
        _previewStart = _previewSlider.Value;
        _previewClock.Restart();
        _previewTimer.Start();
        UpdatePreviewButton();
        RenderPreview();
    }

    // Stops the local preview timer.
    private void PausePreview()
    {
        _previewTimer.Stop();
        // Reset clears IsRunning, which both PreviewTick and UpdatePreviewButton test.
        _previewClock.Reset();
        UpdatePreviewButton();
    }

    // Keeps the transport icon and accessible text in step.
    private void UpdatePreviewButton()
    {
        // Shows one glyph while the clock runs and another while it is stopped.
        _previewPlay.Content = _previewClock.IsRunning ? "\uE769" : "\uE768";
        DesktopText.Set(_previewPlay, nameof(FrameworkElement.ToolTip), _previewClock.IsRunning
            ? DesktopText.Get("UI_Pause_preview_5f457d19")
            : DesktopText.Get("UI_Play_preview_a3247032"));
        // The automation name reuses the tooltip so assistive tools report the same play or pause
        // state.
        DesktopText.SetAutomationName(_previewPlay, (string)_previewPlay.ToolTip);
    }

    // Advances the editor preview at screen cadence.
    private void PreviewTick(object? sender, EventArgs e)
    {
        if (_closed || !_previewClock.IsRunning)
            return;
        // Time is the start offset plus the clock, capped at Duration; a start of 1.5 s with 2.7 s
        // elapsed and Duration 4 gives 4, and playback then pauses.
        var t = Math.Min(Result.Duration,
            _previewStart + _previewClock.Elapsed.TotalSeconds);
        // The flag makes the slider handler only render, with no commit and no clock restart.
        _ticking = true;
        try { _previewSlider.Value = t; }
        finally { _ticking = false; }
        if (t >= Result.Duration)
            PausePreview();
    }

    // Renders the current stored or freshly edited animation state.
    private void RenderPreview()
    {
        // Converts seconds to a normalised time; 2 s of a 4 s segment gives 0.5.
        _motionTime = _previewSlider.Value / Result.Duration;
        _smart.ShowMotionPosition(_motionTime);
        // The sampled state colours the time label and goes to the preview callback.
        var state = Result.Sample(_motionTime);
        _previewTime.Text = $"{_previewSlider.Value:0.0} s";
        _previewTime.Background = state.PreviewBrush;
        _previewTime.Foreground = state.TextBrush;
        _preview?.Invoke(state);
    }

    // Rebuilds motion data once for edits produced by one control interaction.
    private void QueueMotionRefresh()
    {
        if (_motionRefreshPending || _closed) return;
        _motionRefreshPending = true;
        // Background priority lets the bindings and input of one interaction settle first, so a
        // slider drag triggers a single rebuild.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the work so that edits made during it can queue another
            // refresh.
            _motionRefreshPending = false;
            if (_closed) return;
            // Commit puts the edited values into Result before the motion path is built from it.
            Commit();
            _smart.SetMotionPath(Result);
            _smart.ShowMotionPosition(_motionTime);
        });
    }

    // Creates the animation workspace over a deep working copy.
    public DmxKeyframesDialog(DmxTimelineSegment source, DmxModeDraft mode,
        Action<DmxTimelineSegment>? preview = null)
    {
        _preview = preview;
        // On close, playback stops and the tick handler is detached, so no tick can touch the
        // closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            PausePreview();
            _previewTimer.Tick -= PreviewTick;
        };
        _previewTimer.Tick += PreviewTick;
        // All edits go to this copy; the caller reads it from Result after the dialog closes.
        Result = source.Copy();
        _mode = mode;
        Result.Keyframes = DmxAnimation.Points(Result);
        // When only one keyframe exists, it gets a curve per channel (Linear for continuous
        // functions, Hold otherwise) and an end keyframe at position 1 copying its values.
        if (Result.Keyframes.Count == 1)
        {
            Result.Keyframes[0].Curves = Result.Values.ToDictionary(v => v.Offset, v =>
                new DmxCurve(DmxAnimation.IsContinuous(v.Function) ? "Linear" : "Hold"));
            Result.Keyframes.Add(new DmxKeyframe
            {
                Position = 1,
                Values = new Dictionary<int, int>(Result.Keyframes[0].Values)
            });
        }
        DesktopText.Set(this, nameof(Title),
            DesktopText.Concat(source.Name, DesktopText.Get("UI_Keyframes_57e3b363")));
        Width = 850; Height = 720; MinWidth = 680; MinHeight = 460;
        DesktopText.Live(_previewSlider);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = (Brush)FindResource("BrushSurface");
        DockPanel root = new()
        {
            Margin = new Thickness(16),
            Background = Background
        };
        Content = root;
        TextBlock title = DesktopText.Live(new TextBlock
        {
            Text = DesktopText.Get("UI_Keyframes_170414a6"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        // Cancel closes with DialogResult false and leaves Result unread by Apply logic.
        AddButton(buttons, DesktopText.Get("UI_Cancel_19766ed6"), (_, _) => DialogResult = false);
        AddButton(buttons, DesktopText.Get("UI_Apply_31e392d1"), (_, _) =>
        {
            // Apply commits the open keyframe and validates Result before closing with success.
            Commit();
            DmxAnimation.Validate(Result);
            DialogResult = true;
        });
        DockPanel.SetDock(_error, Dock.Bottom); root.Children.Add(_error);
        DockPanel previewBar = new()
        {
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(previewBar, Dock.Bottom); root.Children.Add(previewBar);
        _previewPlay.Style = (Style)FindResource("DefaultButton");
        _previewPlay.FontFamily = new FontFamily("Segoe MDL2 Assets");
        _previewPlay.Width = _previewPlay.Height = 32;
        _previewPlay.Margin = new Thickness(0, 0, 8, 0);
        _previewPlay.Click += TogglePreview;
        UpdatePreviewButton();
        DockPanel.SetDock(_previewPlay, Dock.Left); previewBar.Children.Add(_previewPlay);
        DockPanel.SetDock(_previewTime, Dock.Right); previewBar.Children.Add(_previewTime);
        // The slider works in seconds, from 0 to the segment duration.
        _previewSlider.Maximum = Result.Duration;
        previewBar.Children.Add(_previewSlider);
        _previewSlider.ValueChanged += (_, _) =>
        {
            // Only user drags commit edits; while playing, the clock is rebased at the dragged
            // value so playback continues from there.
            if (!_ticking)
            {
                Commit();
                if (_previewClock.IsRunning)
                {
                    _previewStart = _previewSlider.Value;
                    _previewClock.Restart();
                }
            }
            RenderPreview();
        };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(actions, Dock.Top); root.Children.Add(actions);
        actions.Children.Add(DesktopText.Live(new TextBlock
        { Text = DesktopText.Get("UI_Time_seconds_805b294c"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }));
        actions.Children.Add(_time);
        AddButton(actions, DesktopText.Get("UI_Set_time_12a2143d"), (_, _) => SetTime());
        AddButton(actions, "\uE710", (_, _) => Add(), DesktopText.Get("UI_Add_keyframe_at_time_ec204627"));
        AddButton(actions, "\uE74D", (_, _) => Remove(), DesktopText.Get("UI_Remove_keyframe_8af1e895"));
        // Copy start overwrites the selected keyframe's values with a fresh dictionary holding the
        // first keyframe's values, then rebuilds the editor.
        AddButton(actions, DesktopText.Get("UI_Copy_start_bc0c0416"), (_, _) =>
        {
            if (_selected == null) return;
            Commit();
            _selected.Values = new Dictionary<int, int>(Result.Keyframes[0].Values);
            ShowState();
        });
        // Make fixed commits the current edits, drops every keyframe and closes with success.
        AddButton(actions, DesktopText.Get("UI_Make_fixed_a058fbdc"), (_, _) =>
        {
            Commit();
            Result.Keyframes = [];
            DialogResult = true;
        });
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        grid.Children.Add(_list);
        StackPanel editor = new() { Margin = new Thickness(16, 0, 0, 0) };
        editor.Children.Add(_smart);
        editor.Children.Add(_channels);
        ScrollViewer scroll = new() { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1); grid.Children.Add(scroll);
        // The outgoing keyframe is committed before _selected switches, so its edits are not lost.
        _list.SelectionChanged += (_, _) =>
        {
            Commit();
            _selected = (_list.SelectedItem as ListBoxItem)?.Tag as DmxKeyframe;
            ShowState();
        };
        // Selecting the first keyframe fires SelectionChanged, which builds the editor.
        Refresh(Result.Keyframes[0]);
    }

    // Adds one localized toolbar command with a consistent fixed hit target.
    private void AddButton(Panel panel, string text, RoutedEventHandler click, string? tooltip = null)
    {
        var b = new Button
        {
            Content = text,
            ToolTip = tooltip ?? text,
            Style = (Style)FindResource("DefaultButton"),
            MinWidth = 32, Height = 32,
            Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0)
        };
        // A tooltip marks the text as an icon glyph, so the icon font is used; plain labels serve
        // as their own tooltip.
        if (tooltip != null) b.FontFamily = new FontFamily("Segoe MDL2 Assets");
        b.Click += click;
        panel.Children.Add(DesktopText.Live(b));
    }

    // Copies editor controls into the working segment before changing selection.
    private void Commit()
    {
        // Nothing is written while no keyframe is shown, which Refresh relies on.
        if (_selected == null || _state == null) return;
        _selected.Values = _state.Values.ToDictionary(v => v.Offset, v => v.Value);
        foreach (var pair in _curves)
        {
            // A picker with no selection counts as Hold, and a curve is replaced only when its
            // kind changes, so existing curve objects are otherwise kept.
            var kind = pair.Value.SelectedItem as string ?? "Hold";
            if (_selected.Curves.GetValueOrDefault(pair.Key)?.Kind != kind)
                _selected.Curves[pair.Key] = new DmxCurve(kind);
        }
        // Edits to the start keyframe are mirrored into the segment's base values.
        if (_selected.Position == 0)
            foreach (var v in Result.Values) v.Value = _selected.Values[v.Offset];
    }

    /// <summary>
    /// Rebuilds the keyframe list. _selected and _state are cleared first so that the Commit fired
    /// by selection events cannot write the old controls into a keyframe. Setting SelectedItem on
    /// the matching item triggers ShowState.
    /// </summary>
    private void Refresh(DmxKeyframe selected)
    {
        _selected = null; _state = null;
        _list.Items.Clear();
        foreach (var k in Result.Keyframes)
        {
            // The role depends on position, and the label shows seconds; position 0.25 of an 8 s
            // segment shows 2.
            var role = k.Position == 0 ? DesktopText.Get("UI_Start_e4bb9f1e")
                : k.Position == 1 ? DesktopText.Get("UI_End_f4db1e48") : DesktopText.Get("UI_Keyframe_9cb81d46");
            var item = DesktopText.Live(new ListBoxItem
            {
                Content = DesktopText.Format("UI_0_1_0_0_s_bed47efc", role, k.Position * Result.Duration),
                Tag = k, Padding = new Thickness(8)
            });
            _list.Items.Add(item);
            if (k == selected) _list.SelectedItem = item;
        }
    }

    // Builds controls for the active keyframe from its stored values.
    private void ShowState()
    {
        PausePreview();
        _channels.Children.Clear(); _curves.Clear();
        if (_selected == null) return;
        // Invariant culture keeps the decimal point stable; 2 s is shown as "2.0".
        _time.Text = (_selected.Position * Result.Duration).ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture);
        // Sampling at 0 gives a full set of channel values, which are then overwritten with the
        // keyframe's values; every sampled offset must have an entry there.
        _state = Result.Sample(0);
        foreach (var v in _state.Values) v.Value = _selected.Values[v.Offset];
        var visibleOffsets = _mode.Channels.Select(c => c.Offset).ToHashSet();
        _smart.Mode = _mode;
        _smart.Values = _state.Values.Where(v => visibleOffsets.Contains(v.Offset));
        // Captured locally so each handler previews the state it was attached to.
        var editedState = _state;
        // Any value change stops playback, pushes the live state to the preview and queues a
        // motion path rebuild.
        foreach (var value in editedState.Values) value.PropertyChanged += (_, _) =>
        {
            PausePreview();
            _preview?.Invoke(editedState);
            QueueMotionRefresh();
        };
        _preview?.Invoke(_state);
        foreach (var v in _state.Values.Where(v => visibleOffsets.Contains(v.Offset)))
        {
            Grid row = new() { Margin = new Thickness(0, 8, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(125) });
            row.Children.Add(new TextBlock { Text = v.Name, VerticalAlignment = VerticalAlignment.Center });
            TextBox value = new() { IsReadOnly = true, Margin = new Thickness(6, 0, 6, 0) };
            value.SetBinding(TextBox.TextProperty, new Binding(nameof(DmxTimelineValue.Value)) { Source = v });
            Grid.SetColumn(value, 1); row.Children.Add(value);
            // A channel counts as continuous if its function or any of its rules is continuous;
            // other channels offer only Hold and Step start.
            var continuous = DmxAnimation.IsContinuous(v.Function) || v.Rules.Any(r => DmxAnimation.IsContinuous(r.Function));
            var curve = DesktopText.Live(new ComboBox
            {
                ItemTemplate = (DataTemplate)FindResource("LocalizedOptionTemplate"),
                ItemsSource = continuous ? DmxAnimation.Curves : new[] { "Hold", "Step start" },
                IsEnabled = _selected.Position < 1 && v.Function is not ("Pan fine" or "Tilt fine"),
                ToolTip = DesktopText.Get("UI_Transition_to_the_next_keyframe_589d0413")
            });
            curve.SelectedItem = _selected.Curves.GetValueOrDefault(v.Offset)?.Kind ?? "Hold";
            // A stored kind missing from the options leaves no selection, so the first option is
            // used.
            if (curve.SelectedIndex < 0) curve.SelectedIndex = 0;
            curve.SelectionChanged += (_, _) =>
            {
                PausePreview();
                QueueMotionRefresh();
            };
            Grid.SetColumn(curve, 2); row.Children.Add(curve); _curves[v.Offset] = curve;
            _channels.Children.Add(row);
            // Integer steps from 0 to 255; the two-way binding writes into _state, which fires the
            // PropertyChanged handlers above.
            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 255,
                TickFrequency = 1,
                IsSnapToTickEnabled = true
            };
            slider.SetBinding(Slider.ValueProperty,
                new Binding(nameof(DmxTimelineValue.Value))
                {
                    Source = v,
                    Mode = BindingMode.TwoWay
                });
            _channels.Children.Add(slider);
        }
        _motionTime = _selected.Position;
        // Moves the preview to the keyframe's own time, which fires the slider handler and renders
        // that point.
        _previewSlider.Value = _selected.Position * Result.Duration;
        QueueMotionRefresh();
    }

    // Converts the editable time label to normalised keyframe position.
    private bool ReadTime(out double position)
    {
        // Accepts seconds from 0 to Duration and normalises them, so 3 s of 8 s gives 0.375; any
        // error text is cleared on success.
        position = 0;
        if (!Helpers.SecondsConverter.TryParse(_time.Text, out var seconds)
            || seconds < 0 || seconds > Result.Duration)
        { DesktopText.Set(_error, nameof(TextBlock.Text), DesktopText.Get("UI_Enter_a_time_within_the_8322d0c7")); return false; }
        position = seconds / Result.Duration; _error.Text = "";
        return true;
    }

    // Adds a keyframe at the entered time by splitting the animation there.
    private void Add()
    {
        Commit();
        if (!ReadTime(out var p)) return;
        // Rejects the add at 1000 keyframes, or when a keyframe already lies within 1e-8 of the
        // position.
        if (Result.Keyframes.Count >= 1000 || Result.Keyframes.Any(k => Math.Abs(k.Position - p) < 0.00000001))
        { DesktopText.Set(_error, nameof(TextBlock.Text), DesktopText.Get("UI_A_keyframe_already_exists_at_c89b942d")); return; }
        // Result is sliced into copies covering 0 to p and p to 1, and each slice's keyframe
        // positions are then mapped from 0..1 back into its range.
        var left = Result.Copy(); var right = Result.Copy();
        DmxAnimation.Slice(Result, left, 0, p);
        DmxAnimation.Slice(Result, right, p, 1);
        // The left slice's last keyframe is dropped because the right slice's first one covers the
        // same point; with p 0.25, a left position of 0.5 becomes 0.125.
        var retained = left.Keyframes.Take(left.Keyframes.Count - 1)
            .Select(k => { k.Position *= p; return k; });
        // With p 0.25, a right position of 0.5 becomes 0.625, and a right position of 0 lands at
        // 0.25 as the new keyframe.
        var tail = right.Keyframes.Select(k => { k.Position = p + k.Position * (1 - p); return k; });
        var keyframes = retained.Concat(tail).ToList();
        Result.Keyframes = keyframes;
        // Selects the keyframe created at the split point.
        Refresh(keyframes.First(k => Math.Abs(k.Position - p) < 0.00000001));
    }

    // Moves an internal keyframe while preserving both immutable endpoints.
    private void SetTime()
    {
        Commit();
        if (_selected == null || !ReadTime(out var p)) return;
        // Start and end keyframes are fixed at 0 and 1 and cannot be moved.
        if (_selected.Position is 0 or 1) { DesktopText.Set(_error, nameof(TextBlock.Text), DesktopText.Get("UI_Start_and_End_stay_at_3443b80e")); return; }
        if (Result.Keyframes.Any(k => k != _selected && Math.Abs(k.Position - p) < 0.00000001))
        { DesktopText.Set(_error, nameof(TextBlock.Text), DesktopText.Get("UI_A_keyframe_already_exists_at_0a3c071e")); return; }
        _selected.Position = p;
        // Re-sorting keeps keyframes in time order after the move, for both the list and sampling.
        Result.Keyframes = Result.Keyframes.OrderBy(k => k.Position).ToList();
        Refresh(_selected);
    }

    /// <summary>
    /// Deletes the selected interior keyframe and selects the first keyframe; a missing selection
    /// or an endpoint only shows an error.
    /// </summary>
    private void Remove()
    {
        Commit();
        if (_selected is null or { Position: 0 or 1 })
        { DesktopText.Set(_error, nameof(TextBlock.Text), DesktopText.Get("UI_Start_and_End_cannot_be_8a56da09")); return; }
        Result.Keyframes.Remove(_selected);
        Refresh(Result.Keyframes[0]);
    }
}
