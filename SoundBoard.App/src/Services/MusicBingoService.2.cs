/*
 * Builds a batch of distinct 20-cell bingo cards from a playlist's button texts and renders them
 * as A4 pages. Generate validates the titles and the requested count and draws random, distinct
 * 20-title sets. It then hands them to Balance, which evens out how often each title is used and
 * renumbers the cards. PreparePages turns a batch into frozen page drawings through DrawPage and
 * DrawText, and CreateDocument wraps those pages in a FixedDocument. Apart from the shared Random
 * and the fixed page size, all state lives in locals of each call.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>One randomized card and its public number.</summary>
public sealed record BingoCard(int Number, IReadOnlyList<string> Cells);

/// <summary>Cards generated from one playlist snapshot.</summary>
public sealed record BingoBatch(string PlaylistName, string Code, IReadOnlyList<BingoCard> Cards);

/// <summary>Builds Music Bingo cards from all printable media buttons in one playlist.</summary>
public static class MusicBingoService
{
    /// <summary>A4 in device-independent units at 96 dpi.</summary>
    public static readonly Size PageSize = new(793.7007874015749, 1122.5196850393702);

    /// <summary>
    /// Playlist buttons and placeholders are skipped; every other button, in playlist order,
    /// becomes one candidate title through PrintText.ForButton.
    /// </summary>
    public static List<string> Titles(Playlist playlist) =>
        playlist.Buttons
            .Where(b => b.ButtonType != MediaButtonType.PlaylistButton && !b.IsPlaceholder)
            .Select(PrintText.ForButton)
            .ToList();

    public static BingoBatch Generate(Playlist playlist, int count)
    {
        // The count is checked before any title work, so 0 or 501 fails even for a large playlist.
        if (count is < 1 or > 500)
            throw new InvalidOperationException(DesktopText.Get("UI_Choose_between_1_and_500_4a30652e"));
        var titles = Titles(playlist);
        if (titles.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException(
                DesktopText.Format("UI_0_buttons_have_neither_Text_ef384188", titles.Count(string.IsNullOrWhiteSpace)));
        // Titles are compared with runs of whitespace collapsed to one space and case ignored, so
        // "Song  A" and "song a" count as duplicates.
        if (titles.Count != titles.Select(t => Regex.Replace(t, @"\s+", " "))
                                       .Distinct(StringComparer.OrdinalIgnoreCase).Count())
            throw new InvalidOperationException(DesktopText.Get("UI_Some_buttons_have_the_same_d941df44"));
        if (titles.Count < 20)
            throw new InvalidOperationException(DesktopText.Get("UI_At_least_20_buttons_with_20a620ef"));
        // Computes C(n, 20), the number of different 20-title sets from n titles. Multiplying
        // before dividing keeps each step an exact integer, because after step k the value is
        // C(n-20+k, k). For n = 21 it runs 2, 3, ... up to 21. BigInteger keeps large playlists
        // from overflowing.
        var availableCards = BigInteger.One;
        for (var position = 1; position <= 20; position++)
        {
            availableCards *= titles.Count - 20 + position;
            availableCards /= position;
        }
        if (availableCards < count)
            throw new InvalidOperationException(
                DesktopText.Format("UI_This_playlist_allows_only_0_e485fcc4", availableCards));

        var cards = new List<BingoCard>();
        var generatedSets = new HashSet<string>();
        // Retries are capped at 1000 per requested card, so a count close to C(n, 20) can end in
        // the error below instead of looping without end.
        for (var attempt = 0; cards.Count < count && attempt < count * 1000; attempt++)
        {
            var indexes = Enumerable.Range(0, titles.Count).ToArray();
            Random.Shared.Shuffle(indexes);
            var selected = indexes.Take(20).ToArray();
            // The key is the sorted index list, so a set with the same titles in another order
            // counts as an existing card and is skipped.
            if (!generatedSets.Add(string.Join(",", selected.Order())))
                continue;
            cards.Add(new BingoCard(cards.Count + 1,
                selected.Select(i => titles[i]).ToArray()));
        }
        if (cards.Count != count)
            throw new InvalidOperationException(
                DesktopText.Get("UI_Unable_to_generate_enough_distinct_3c0f063c"));
        // Balance may replace cells and rebuilds every card, so the returned cards can differ from
        // the ones drawn above.
        Balance(cards, titles);

        // The code is the first 8 hex digits of a new GUID in upper case, printed in each card's
        // footer.
        return new BingoBatch(playlist.Name,
            Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(), cards);
    }

    /// <summary>Replaces cells so every title appears on nearly the same number of
    /// cards (within one), keeping every card's set of 20 cells distinct.</summary>
    private static void Balance(List<BingoCard> cards, List<string> titles)
    {
        // Works on title indexes instead of strings; exact titles are unique after the duplicate
        // check in Generate, so ToDictionary meets no duplicate key.
        var ids = titles.Select((title, id) => (title, id))
                        .ToDictionary(x => x.title, x => x.id);
        var sets = cards.Select(c => c.Cells.Select(t => ids[t]).ToArray()).ToArray();
        static string Key(int[] set) => string.Join(",", set.Order());
        var seen = sets.Select(Key).ToHashSet();
        var uses = new int[titles.Count];
        foreach (var i in sets.SelectMany(s => s)) uses[i]++;
        // Each pass moves one cell from the most used title to the least used one, which narrows
        // the spread, so the loop ends once the two differ by at most one; for example, uses of 5
        // and 3 become 4 and 4.
        while (uses.Max() - uses.Min() > 1)
        {
            var most = Array.IndexOf(uses, uses.Max());
            var fewest = Array.IndexOf(uses, uses.Min());
            var improved = false;
            foreach (var set in sets)
            {
                var position = Array.IndexOf(set, most);
                // A card qualifies only if it holds the most used title and lacks the least used
                // one, otherwise the swap would put a title on one card twice.
                if (position < 0 || set.Contains(fewest)) continue;     // skip cheaply
                var original = Key(set);
                set[position] = fewest;
                var replacement = Key(set);
                // The swap is kept only if the new set matches no other card; otherwise it is
                // undone below and the next card is tried.
                if (seen.Add(replacement))
                {
                    seen.Remove(original);
                    uses[most]--;
                    uses[fewest]++;
                    improved = true;
                    break;
                }
                set[position] = most;
            }
            // No card could take the swap without duplicating another card, so balancing stops
            // with an error.
            if (!improved)
                throw new InvalidOperationException(
                    DesktopText.Get("UI_Unable_to_balance_the_cards_e2e07fed"));
        }
        for (var card = 0; card < cards.Count; card++)
        {
            // Swaps leave each new title in the replaced title's position, so cell order is
            // shuffled again and cards are renumbered from 1.
            Random.Shared.Shuffle(sets[card]);
            cards[card] = new BingoCard(card + 1,
                sets[card].Select(id => titles[id]).ToArray());
        }
    }

    public static IReadOnlyList<DrawingImage> PreparePages(BingoBatch batch, int cardsPerPage)
    {
        // DrawPage lays out only one or two cards per page.
        if (cardsPerPage is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(cardsPerPage));
        var pages = new List<DrawingImage>();
        // Each page takes cardsPerPage cards from offset; with 5 cards and 2 per page, the last
        // page holds one card.
        for (var offset = 0; offset < batch.Cards.Count; offset += cardsPerPage)
        {
            var image = new DrawingImage(DrawPage(batch, offset, cardsPerPage, PageSize));
            // A frozen drawing is read-only and can be used from threads other than the one that
            // built it.
            image.Freeze();
            pages.Add(image);
        }
        return pages;
    }

    public static FixedDocument CreateDocument(BingoBatch batch, int cardsPerPage) =>
        CreateDocument(PreparePages(batch, cardsPerPage));

    public static FixedDocument CreateDocument(IReadOnlyList<DrawingImage> pages)
    {
        var document = new FixedDocument();
        var pageSize = PageSize;
        document.DocumentPaginator.PageSize = pageSize;
        foreach (var page in pages)
        {
            // The paginator and every FixedPage use the same size, so each page image fills its
            // page exactly.
            var fixedPage = new FixedPage { Width = pageSize.Width, Height = pageSize.Height, Background = Brushes.White };
            fixedPage.Children.Add(new System.Windows.Controls.Image
            {
                Source = page,
                Width = pageSize.Width,
                Height = pageSize.Height
            });
            // PageContent takes its FixedPage through IAddChild.
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
            document.Pages.Add(content);
        }
        return document;
    }

    private static DrawingGroup DrawPage(BingoBatch batch, int offset, int perPage, Size size)
    {
        var group = new DrawingGroup();
        using var dc = group.Open();
        dc.DrawRectangle(Brushes.White, null, new Rect(size));
        // Leaves 40-unit margins at top and bottom and a 28-unit gap between cards; with two cards
        // each card is about (1122.5 - 80 - 28) / 2 ≈ 507 units high.
        var cardHeight = (size.Height - 80 - (perPage - 1) * 28) / perPage;
        for (var local = 0; local < perPage && offset + local < batch.Cards.Count; local++)
        {
            var card = batch.Cards[offset + local];
            var top = 40 + local * (cardHeight + 28);
            var width = size.Width - 80;
            DrawText(dc, batch.PlaylistName, new Rect(40, top, width * 0.65, 28), 18, 9, centered: false);
            DrawText(dc, DesktopText.Format("UI_CARD_0_000_9444a214", card.Number), new Rect(40 + width * 0.7, top, width * 0.3, 28), 18, 12, centered: true);
            var gridTop = top + 42;
            var cell = width / 5;
            // The grid starts 42 below the card top, and 70 units of card height go to header and
            // footer; the 20 cells form 5 columns by 4 rows.
            var rowHeight = (cardHeight - 70) / 4;
            for (var i = 0; i < 20; i++)
            {
                // Cell i sits in column i % 5 and row i / 5, so cell 7 is column 2, row 1.
                var box = new Rect(40 + (i % 5) * cell, gridTop + i / 5 * rowHeight, cell, rowHeight);
                dc.DrawRectangle(null, new Pen(Brushes.Black, 0.8), box);
                // Text is inset 9 on the sides and top and keeps 28 off the bottom, so it stays
                // clear of the small square drawn next.
                DrawText(dc, card.Cells[i], new Rect(box.X + 9, box.Y + 9, box.Width - 18, box.Height - 28), perPage == 1 ? 20 : 16, 9, centered: true);
                dc.DrawRectangle(null, new Pen(Brushes.Black, 0.6), new Rect(box.Right - 15, box.Bottom - 15, 8, 8));
            }
            DrawText(dc, DesktopText.Format("UI_Media_Board_0_1_000_f3d7055d", batch.Code, card.Number), new Rect(40, top + cardHeight - 20, width, 18), 9, 9, centered: false);
        }
        return group;
    }

    private static void DrawText(DrawingContext dc, string text, Rect box, double preferred,
        double minimum, bool centered)
    {
        // Font sizes are tried from preferred down to minimum in 0.5 steps (20, 19.5, ... 9 for
        // cells on one-card pages), and the first size that fits is drawn.
        for (var size = preferred; size >= minimum; size -= 0.5)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, Brushes.Black, 1)
            {
                MaxTextWidth = box.Width,
                Trimming = TextTrimming.None,
                TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left
            };
            // MinWidth is the width of the widest unbreakable word, so this also rejects sizes
            // where one word would overflow the box after wrapping.
            if (formatted.Height <= box.Height && formatted.WidthIncludingTrailingWhitespace <= box.Width && formatted.MinWidth <= box.Width)
            {
                // Text is centred vertically in the box.
                dc.DrawText(formatted, new Point(box.X, box.Y + (box.Height - formatted.Height) / 2));
                return;
            }
        }
        // If nothing fits even at the minimum size, the whole page build fails with the offending
        // text in the message.
        throw new InvalidOperationException(DesktopText.Format("UI_Text_is_too_long_to_b27473f8", text));
    }
}
