using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>Tag policy for CSV imports and the local media library.</summary>
public static class ButtonTags
{
    public const int SuggestionLimit = 50;

    /// <summary>
    /// Null becomes empty, and runs of spaces, tabs or newlines become one space. For example, "
    /// Live\tRock " becomes "Live Rock".
    /// </summary>
    public static string Normalize(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();

    /// Empty tags are dropped; spelling variants reuse the existing winner.
    /// The lookup is case-insensitive.
    public static List<string> Canonicalize(IEnumerable<string> tags, IEnumerable<string>? existing = null)
    {
        // Existing spellings are seeded first so they win over incoming ones. Among existing
        // variants, the first one seen wins.
        var winners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in existing ?? [])
        {
            var tag = Normalize(raw);
            if (tag.Length != 0) winners.TryAdd(tag, tag);
        }
        var result = new List<string>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in tags ?? [])
        {
            var tag = Normalize(raw);
            if (tag.Length == 0) continue;
            // An unseen tag becomes the winner for its later variants in the same call, so ["Pop",
            // "POP"] gives ["Pop"].
            if (!winners.TryGetValue(tag, out var canonical)) winners[tag] = canonical = tag;
            if (added.Add(canonical)) result.Add(canonical);
        }
        return result;
    }

    /// Every tag currently used by media buttons, each once (variants collapsed).
    private static List<string> BuildCatalog(IEnumerable<Playlist> playlists) =>
        Canonicalize(playlists.SelectMany(playlist => playlist.Buttons).SelectMany(button => button.Tags))
            .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList();

    // The catalogue follows the media library, changing only as tags change — but it
    // is read on every keystroke, filter pass and tooltip render, each of which would
    // otherwise rebuild it with its canonicalisation. Cache it per library and let the
    // tag change notification that already exists invalidate it.
    private static readonly ConditionalWeakTable<object, CatalogCache> Catalogs = [];

    /// <summary>
    /// Only collections that raise change notifications are cached, since nothing could invalidate
    /// the others. The weak key lets a cache go away with its collection.
    /// </summary>
    public static IReadOnlyList<string> Catalog(IEnumerable<Playlist> playlists) =>
        playlists is System.Collections.Specialized.INotifyCollectionChanged
            ? Catalogs.GetValue(playlists, _ => new(playlists)).Items
            : BuildCatalog(playlists);

    /// <summary>
    /// A null or blank query matches every tag. Results keep the catalogue's alphabetical order,
    /// capped at SuggestionLimit.
    /// </summary>
    public static IReadOnlyList<string> Suggest(IEnumerable<Playlist> playlists, string query) =>
        Catalog(playlists).Where(tag => tag.Contains((query ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            .Take(SuggestionLimit).ToArray();

    /// Canonicalisation must stop at the media library's own boundary: a tag level
    /// spelled one way on a song on disk and another way in the incoming file would
    /// otherwise persist the incoming spelling past the import.
    public static void Reconcile(IEnumerable<Playlist> incoming, IEnumerable<Playlist> local)
    {
        // This copy grows with each button's tags, so an incoming spelling adopted once is reused
        // for later incoming buttons. Local spellings still take precedence.
        var library = new List<string>(Catalog(local));
        foreach (var button in incoming.SelectMany(p => p.Buttons))
        {
            button.Tags = Canonicalize(button.Tags, library);
            library.AddRange(button.Tags);
        }
    }

    private sealed class CatalogCache
    {
        private readonly IEnumerable<Playlist> _playlists;
        private readonly List<Action> _unsubscribe = [];
        private bool _dirty = true;
        private IReadOnlyList<string> _items = Array.Empty<string>();
        public CatalogCache(IEnumerable<Playlist> playlists)
        {
            _playlists = playlists;
            ((System.Collections.Specialized.INotifyCollectionChanged)playlists)
                .CollectionChanged += (_, _) => Rewire();
            Rewire();
        }
        /// <summary>
        /// Every old subscription is released first, so replaced playlists, collections or buttons
        /// stop marking the cache dirty.
        /// </summary>
        private void Rewire()
        {
            foreach (var release in _unsubscribe) release();
            _unsubscribe.Clear();
            _dirty = true;
            foreach (var playlist in _playlists)
            {
                void OnPlaylist(object? _, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (e.PropertyName == nameof(Playlist.Buttons)) Rewire();
                }
                playlist.PropertyChanged += OnPlaylist;
                _unsubscribe.Add(() => playlist.PropertyChanged -= OnPlaylist);
                // The collection is captured here so unsubscribing detaches from this instance
                // even after Buttons is replaced.
                var buttons = playlist.Buttons;
                System.Collections.Specialized.NotifyCollectionChangedEventHandler OnChanged = (_, _) => Rewire();
                buttons.CollectionChanged += OnChanged;
                _unsubscribe.Add(() => buttons.CollectionChanged -= OnChanged);
                foreach (var button in buttons)
                {
                    void OnTags(object? _, System.ComponentModel.PropertyChangedEventArgs e)
                    {
                        if (e.PropertyName == nameof(MediaButton.Tags)) _dirty = true;
                    }
                    button.PropertyChanged += OnTags;
                    _unsubscribe.Add(() => button.PropertyChanged -= OnTags);
                }
            }
        }
        public IReadOnlyList<string> Items
        {
            get
            {
                // The catalogue is rebuilt lazily on the first read after any change.
                if (_dirty) { _items = BuildCatalog(_playlists).AsReadOnly(); _dirty = false; }
                return _items;
            }
        }
    }

    /// <summary>
    /// A blank query matches any button. Otherwise the query must appear in the label, notes or a
    /// tag. Every selected tag must then be present, compared case-insensitively. An empty
    /// selection passes.
    /// </summary>
    public static bool Matches(MediaButton button, string query, IEnumerable<string> selected)
    {
        if (string.IsNullOrWhiteSpace(query) ||
            button.Label?.Contains(query, StringComparison.OrdinalIgnoreCase) == true ||
            button.Notes?.Contains(query, StringComparison.OrdinalIgnoreCase) == true ||
            button.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
            return selected.All(tag => button.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
        return false;
    }

    /// <summary>AND filter over tags and every text-like field.</summary>
    public static List<MediaButton> Search(IEnumerable<Playlist> playlists, string query, IEnumerable<string> selected) =>
        playlists.SelectMany(p => p.Buttons).Where(b => !b.IsPlaceholder && Matches(b, query, selected)).ToList();
}
