/*
 * Normalizes, deduplicates and searches button tags across playlists, treating tags
 * case-insensitively and keeping the first spelling seen. Canonicalize is the core: Catalog,
 * Reconcile and the cache all reuse it. For observable playlist collections, the sorted catalog is
 * cached per collection instance and marked stale through change notifications from the
 * collection, each playlist, its button list and each button's Tags.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SoundBoard.App.Models;
namespace SoundBoard.App.Services;

/// <summary>Tag uniqueness is case-insensitive.</summary>
public static class ButtonTags {
    public const int SuggestionLimit = 50;
    /// <summary>
    /// Collapses every whitespace run to one space and trims; null becomes empty.
    /// </summary>
    public static string Normalize(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();
    /// <summary>
    /// Keys are playlist collections; a cache lives only as long as its collection.
    /// </summary>
    private static readonly ConditionalWeakTable<object, CatalogCache> Catalogs = new();
    public static List<string> Canonicalize(IEnumerable<string> tags, IEnumerable<string>? existing = null) {
        var spellings = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in existing ?? []) { var tag = Normalize(value); if (tag.Length > 0) spellings.TryAdd(tag, tag); }
        var result = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Earlier spellings win. With existing ["Rock"], tags ["rock ", "ROCK", "Jazz"] yield
        // ["Rock", "Jazz"]. Blank tags are dropped.
        foreach (var value in tags ?? []) { var tag = Normalize(value); if (tag.Length == 0) continue; if (!spellings.TryGetValue(tag, out var canonical)) spellings[tag] = canonical = tag; if (seen.Add(canonical)) result.Add(canonical); }
        return result;
    }
    static List<string> BuildCatalog(IEnumerable<Playlist> playlists) => Canonicalize(playlists.SelectMany(p => p.Buttons).SelectMany(b => b.Tags)).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Only collections that raise CollectionChanged can be cached; any other sequence is rebuilt
    /// on every call.
    /// </summary>
    public static IReadOnlyList<string> Catalog(IEnumerable<Playlist> playlists) => playlists is INotifyCollectionChanged ? Catalogs.GetValue(playlists, _ => new CatalogCache(playlists)).Items : BuildCatalog(playlists);
    /// <summary>
    /// Matching is a case-insensitive substring test, so an empty query returns the first 50
    /// catalog tags in sorted order.
    /// </summary>
    public static IReadOnlyList<string> Suggest(IEnumerable<Playlist> playlists, string query) => Catalog(playlists).Where(tag => tag.Contains((query ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).Take(SuggestionLimit).ToArray();
    public static void Reconcile(IEnumerable<Playlist> incoming, IEnumerable<Playlist> local) {
        var catalog = new List<string>(Catalog(local));
        // Each button's tags are added to the catalog, so later incoming buttons also adopt
        // spellings introduced by earlier ones.
        foreach (var button in incoming.SelectMany(p => p.Buttons)) { button.Tags = Canonicalize(button.Tags, catalog); catalog.AddRange(button.Tags); }
    }
    /// <summary>
    /// The free-text query may hit the label, notes or any tag, while every selected tag must be
    /// present on the button.
    /// </summary>
    public static bool Matches(MediaButton button, string query, IEnumerable<string> selected) => (string.IsNullOrWhiteSpace(query) || button.Label?.Contains(query, StringComparison.OrdinalIgnoreCase) == true || button.Notes.Contains(query, StringComparison.OrdinalIgnoreCase) || button.Tags.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase))) && selected.All(tag => button.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
    public static List<MediaButton> Search(IEnumerable<Playlist> playlists, string query, IEnumerable<string> selected) => playlists.SelectMany(p => p.Buttons).Where(b => !b.IsPlaceholder && Matches(b, query, selected)).ToList();

    private sealed class CatalogCache {
        readonly IEnumerable<Playlist> _playlists;
        readonly List<Action> _unsubscribe = [];
        bool _dirty = true;
        IReadOnlyList<string> _items = Array.Empty<string>();
        /// <summary>
        /// The subscription on the collection itself is made once. Rewire then manages every inner
        /// subscription.
        /// </summary>
        public CatalogCache(IEnumerable<Playlist> playlists) { _playlists = playlists; ((INotifyCollectionChanged)playlists).CollectionChanged += (_, _) => Rewire(); Rewire(); }
        /// <summary>
        /// Detaching every earlier handler before resubscribing prevents duplicate handlers after
        /// structural changes. Structural changes trigger a full rewire, whereas tag edits only
        /// mark the catalog stale.
        /// </summary>
        void Rewire() {
            foreach (var action in _unsubscribe) action();
            _unsubscribe.Clear(); _dirty = true;
            foreach (var playlist in _playlists) {
                PropertyChangedEventHandler playlistChanged = (_, e) => { if (e.PropertyName == nameof(Playlist.Buttons)) Rewire(); };
                playlist.PropertyChanged += playlistChanged; _unsubscribe.Add(() => playlist.PropertyChanged -= playlistChanged);
                // The current list is captured so that its handler can later be removed even if
                // Buttons is replaced.
                var buttons = playlist.Buttons;
                NotifyCollectionChangedEventHandler changed = (_, _) => Rewire();
                buttons.CollectionChanged += changed; _unsubscribe.Add(() => buttons.CollectionChanged -= changed);
                foreach (var button in buttons) {
                    PropertyChangedEventHandler tagChanged = (_, e) => { if (e.PropertyName == nameof(MediaButton.Tags)) _dirty = true; };
                    button.PropertyChanged += tagChanged; _unsubscribe.Add(() => button.PropertyChanged -= tagChanged);
                }
            }
        }
        /// <summary>
        /// The catalog is rebuilt lazily on the first read after any change.
        /// </summary>
        public IReadOnlyList<string> Items { get { if (_dirty) { _items = BuildCatalog(_playlists).AsReadOnly(); _dirty = false; } return _items; } }
    }
}
