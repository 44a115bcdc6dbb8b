/*
 * Shows a playlist's total duration and a tooltip summary, recomputed once a second while loaded
 * and whenever Playlist changes. Refresh gives PlaylistDuration.Calculate a lookup that loads DMX
 * timelines from per-id JSON files and caches each one in _timelines by its last write time. Ids
 * not requested in a pass are dropped afterwards, and unloading clears the cache.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls;

public partial class PlaylistDurationView : UserControl
{
    public static readonly DependencyProperty PlaylistProperty = DependencyProperty.Register(
        nameof(Playlist), typeof(Playlist), typeof(PlaylistDurationView),
        new PropertyMetadata(null, (d, _) => ((PlaylistDurationView)d).Refresh()));
    public Playlist? Playlist { get => (Playlist?)GetValue(PlaylistProperty); set => SetValue(PlaylistProperty, value); }

    private readonly System.Windows.Threading.DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Keyed by timeline id. Stamp is the file's UTC write time, and Document is null when the file
    /// is absent.
    /// </summary>
    private readonly Dictionary<Guid, (DateTime Stamp, DmxTimelineDocument? Document)> _timelines = new();

    public PlaylistDurationView()
    {
        InitializeComponent();
        _refresh.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); _refresh.Start(); };
        Unloaded += (_, _) => { _refresh.Stop(); _timelines.Clear(); };
    }

    private void Refresh()
    {
        // Skips the refresh until the named elements exist.
        if (DurationLabel is null) return;
        var used = new HashSet<Guid>();
        var s = PlaylistDuration.Calculate(Playlist, id =>
        {
            // Repeat requests for an id within one pass reuse its cached entry without touching
            // the disk.
            if (!used.Add(id) && _timelines.TryGetValue(id, out var held)) return held.Document;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "SoundBoard", "dmx", "timelines", $"{id:N}.json");
                // A missing file yields a fixed sentinel time rather than an exception, so its
                // null result is cached until the file appears.
                var stamp = File.GetLastWriteTimeUtc(path);
                if (_timelines.TryGetValue(id, out var cached) && cached.Stamp == stamp) return cached.Document;
                var doc = File.Exists(path)
                    ? JsonSerializer.Deserialize<DmxLibraryEntry>(File.ReadAllText(path))?.Timeline
                    : null;
                _timelines[id] = (stamp, doc);
                return doc;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Dropping the entry makes the next refresh retry the read.
                _timelines.Remove(id);
                return null;
            }
        });
        DurationLabel.Text = s.Display;
        SummaryPanel.ToolTip = s.Tooltip;
        // Evicts ids the current playlist no longer asked for.
        foreach (var stale in _timelines.Keys.Where(id => !used.Contains(id)).ToList())
            _timelines.Remove(stale);
    }
}
