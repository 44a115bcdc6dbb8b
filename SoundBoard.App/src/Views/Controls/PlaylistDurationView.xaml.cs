/*
 * Shows a playlist's total duration with a tooltip, plus how many played buttons are dimmed. These
 * are recomputed whenever Playlist changes, when the control loads, and once a second while it
 * stays loaded. PlaylistDuration.Calculate asks back for DMX timelines by id. Those timelines are
 * read from JSON files under the media library root and cached by last-write time, so unchanged
 * files are not parsed again on each tick. Unloading stops the timer and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Views.Controls;

public partial class PlaylistDurationView : UserControl
{
    public Playlist? Playlist
    {
        get => (Playlist?)GetValue(PlaylistProperty);
        set => SetValue(PlaylistProperty, value);
    }

    /// <summary>
    /// The change callback can fire before the named elements exist, which is why Refresh checks
    /// DurationLabel first.
    /// </summary>
    public static readonly DependencyProperty PlaylistProperty =
        DependencyProperty.Register(nameof(Playlist), typeof(Playlist),
            typeof(PlaylistDurationView), new PropertyMetadata(null,
                (d, _) => ((PlaylistDurationView)d).Refresh()));

    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<Guid, (DateTime Modified, DmxTimelineDocument? Timeline)> _timelines = new();

    public PlaylistDurationView()
    {
        InitializeComponent();
        _refresh.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); _refresh.Start(); };
        Unloaded += (_, _) => { _refresh.Stop(); _timelines.Clear(); };
    }

    private void Refresh()
    {
        if (DurationLabel is null) return;
        DimmedPanel.Visibility = Playlist?.DimPlayedButtons == true ? Visibility.Visible : Visibility.Collapsed;
        DimmedCountLabel.Text = (Playlist?.Buttons.Count(button => !button.IsPlaceholder && button.IsPlayedDimmed) ?? 0)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Records every id Calculate asks for during this pass, used both to skip repeat disk
        // checks and to evict stale cache entries afterwards.
        var used = new HashSet<Guid>();
        var summary = PlaylistDuration.Calculate(Playlist, id =>
        {
            if (!used.Add(id) && _timelines.TryGetValue(id, out var cached)) return cached.Timeline;
            try
            {
                var path = System.IO.Path.Combine(App.Services.GetRequiredService<IMediaLibraryService>().GetLibraryRoot(),
                    "dmx", "timelines", id.ToString("N") + ".json");
                // For a missing file this returns a fixed placeholder time instead of throwing, so
                // the absence is cached as a null timeline under that stamp.
                var stamp = System.IO.File.GetLastWriteTimeUtc(path);
                if (_timelines.TryGetValue(id, out cached) && cached.Modified == stamp) return cached.Timeline;
                var document = System.IO.File.Exists(path)
                    ? System.Text.Json.JsonSerializer.Deserialize<DmxLibraryEntry>(System.IO.File.ReadAllText(path))?.Timeline
                    : null;
                _timelines[id] = (stamp, document);
                return document;
            }
            catch (Exception ex) when (ex is System.IO.IOException or
                UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // A failed read is not cached, so the next pass tries the file again.
                _timelines.Remove(id);
                return null;
            }
        });
        DurationLabel.Text = summary.Display;
        SummaryPanel.ToolTip = summary.Tooltip;
        // Dropping ids not requested this pass keeps the cache limited to timelines the current
        // playlist uses.
        foreach (var id in _timelines.Keys.Where(id => !used.Contains(id)).ToList())
            _timelines.Remove(id);
    }
}
