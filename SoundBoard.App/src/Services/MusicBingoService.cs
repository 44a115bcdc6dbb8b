/*
 * Builds music bingo cards from a playlist's printable button titles and draws them as A4 pages.
 * Generate checks the titles, picks distinct random sets of 20, and then Balance evens out how
 * often each title is used. Balance can also call ReduceOverlap, which swaps titles between cards
 * and keeps the result only if ImprovesFirstBingo finds fewer tied first Bingos over simulated
 * draws. PreparePages draws each page into a frozen DrawingImage through DrawPage and DrawText,
 * and CreateDocument wraps those images in a FixedDocument. All randomness comes from
 * Random.Shared, so each call gives different cards.
 */
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public static class MusicBingoService
{
    public const int Columns = 5;
    public const int Rows = 4;
    public const int TitlesPerCard = Columns * Rows;
    /// <summary>
    /// WPF measures in 1/96 inch, so 210 mm / 25.4 × 96 = 793.70 and 297 mm gives 1122.52.
    /// </summary>
    public static readonly Size PageSize = new(793.7007874015749, 1122.5196850393702); // A4 points

    /// <summary>
    /// Playlist buttons and placeholders are skipped and playlist order is kept. A title's index in
    /// this list becomes its id in Balance.
    /// </summary>
    public static List<string> Titles(Playlist playlist) => playlist.Buttons
        .Where(b => b.ButtonType != MediaButtonType.PlaylistButton && !b.IsPlaceholder)
        .Select(PrintText.ForButton)
        .ToList();

    public static BingoBatch Generate(Playlist playlist, int count) => Generate(playlist, count, true);

    internal static BingoBatch Generate(Playlist playlist, int count, bool optimize)
    {
        if (count < 1 || count > 500)
            throw new InvalidOperationException(DesktopText.Get("UI_Choose_between_1_and_500_4a30652e"));

        var titles = Titles(playlist);
        // Blank titles are rejected because they would print as empty cells.
        if (titles.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException(DesktopText.Format("UI_0_buttons_have_neither_Text_ef384188", titles.Count(string.IsNullOrWhiteSpace)));

        // Runs of whitespace are collapsed and case is ignored, so "A  B" and "a b" count as
        // duplicates. Unique titles are also required by the title-to-id dictionary in Balance.
        if (titles.Count != titles.Select(t => Regex.Replace(t, @"\s+", " ")).Distinct(StringComparer.OrdinalIgnoreCase).Count())
            throw new InvalidOperationException(DesktopText.Get("UI_Some_buttons_have_the_same_d941df44"));

        if (titles.Count < TitlesPerCard)
            throw new InvalidOperationException(DesktopText.Get("UI_At_least_20_buttons_with_20a620ef"));

        // Counts the distinct cards as C(titles, 20), built up one factor at a time so every step
        // divides exactly. With 22 titles the steps give 3, 6, 10, ... and end at C(22,20) = 231.
        // BigInteger keeps large playlists from overflowing.
        BigInteger maxCards = 1;
        for (int i = 1; i <= TitlesPerCard; i++)
            maxCards = maxCards * (titles.Count - TitlesPerCard + i) / i;
        // Fails early when the playlist cannot yield enough distinct cards. For example, 21 titles
        // give only C(21,20) = 21 cards.
        if (maxCards < count)
            throw new InvalidOperationException(DesktopText.Format("UI_This_playlist_allows_only_0_e485fcc4", maxCards));

        var cards = new List<BingoCard>();
        var seen = new HashSet<string>();
        // Uses rejection sampling. Each attempt shuffles every index and keeps the first 20. The
        // limit of count × 1000 attempts ends the loop when count is near maxCards and repeats
        // become common.
        for (int attempts = 0; cards.Count < count && attempts < count * 1000; attempts++)
        {
            var order = Enumerable.Range(0, titles.Count).ToArray();
            Random.Shared.Shuffle(order);
            var selected = order.Take(TitlesPerCard).ToArray();
            // The indices are sorted, so the same set drawn in a different order counts as a
            // duplicate.
            string signature = string.Join(",", selected.Order());
            if (!seen.Add(signature)) continue;
            cards.Add(new(cards.Count + 1, selected.Select(i => titles[i]).ToArray()));
        }
        if (cards.Count != count)
            throw new InvalidOperationException(DesktopText.Get("UI_Unable_to_generate_enough_distinct_3c0f063c"));

        // Balance replaces the cards in the list with rebalanced, reshuffled versions.
        Balance(cards, titles, optimize);
        // The batch code is the first 8 hex digits of a new GUID, in upper case. DrawPage prints
        // it in every card's footer.
        return new(playlist.Name, Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(), cards);
    }

    /// <summary>
    /// Repeatedly moves one use of the most-used title to the least-used title until the counts
    /// differ by at most one. The optional overlap reduction runs next, then every card is rebuilt
    /// from the id sets.
    /// </summary>
    private static void Balance(List<BingoCard> cards, List<string> titles, bool optimize)
    {
        var ids = titles.Select((title, id) => (title, id)).ToDictionary(x => x.title, x => x.id);
        var sets = cards.Select(c => c.Cells.Select(t => ids[t]).ToArray()).ToArray();
        string Key(int[] set) => string.Join(",", set.Order());
        var seen = sets.Select(Key).ToHashSet();
        var counts = new int[titles.Count];
        foreach (int id in sets.SelectMany(s => s)) counts[id]++;

        // The loop ends because each move lowers the sum of squared counts. Moving one use from a
        // count of 5 to a count of 3 gives 4 and 4, which lowers 25+9 to 16+16.
        while (counts.Max() - counts.Min() > 1)
        {
            // When counts tie, Array.IndexOf takes the first title with the maximum and the first
            // with the minimum.
            int from = Array.IndexOf(counts, counts.Max());
            int to = Array.IndexOf(counts, counts.Min());
            bool moved = false;
            foreach (var set in sets)
            {
                int position = Array.IndexOf(set, from);
                // A card qualifies only if it holds the over-used title and lacks the under-used
                // one; otherwise the card would list a title twice.
                if (position < 0 || set.Contains(to)) continue;

                string oldKey = Key(set);
                set[position] = to;
                string newKey = Key(set);
                // If the new set already exists as another card, the change is undone after the if
                // block.
                if (seen.Add(newKey))
                {
                    seen.Remove(oldKey);
                    counts[from]--; counts[to]++;
                    moved = true;
                    break;
                }
                set[position] = from;
            }
            // No card could take the move without creating a duplicate card, so balancing cannot
            // continue.
            if (!moved) throw new InvalidOperationException(DesktopText.Get("UI_Unable_to_balance_the_cards_e2e07fed"));
        }

        if (optimize)
        {
            ReduceOverlap(sets, Random.Shared);
        }

        // Cell order is shuffled so grid positions do not follow the sampling order. Cards are
        // renumbered from 1.
        for (int i = 0; i < cards.Count; i++)
        {
            Random.Shared.Shuffle(sets[i]);
            cards[i] = new(i + 1, sets[i].Select(id => titles[id]).ToArray());
        }
    }

    /// <summary>
    /// Swaps titles between cards to lower a cubic penalty on their pairwise
    /// overlaps while keeping every card distinct. The result is kept only if
    /// it measurably reduces tied first Bingos; otherwise the cards are restored.
    /// </summary>
    internal static void ReduceOverlap(int[][] sets, Random random)
    {
        int n = sets.Length;
        // With two cards the third-card loop below is empty, so delta is always 0 and no swap
        // could ever be accepted.
        if (n < 3) return;

        // This copy lets the cards be restored if the final check rejects the changes.
        var original = sets.Select(s => s.ToArray()).ToArray();
        var membership = sets.Select(s => s.ToHashSet()).ToArray();
        string Key(int[] set) => string.Join(",", set.Order());
        // A cubic penalty punishes large overlaps heavily: one overlap of 10 costs 1000, but two
        // overlaps of 5 cost 250.
        int Penalty(int overlap) => overlap * overlap * overlap;

        var seen = sets.Select(Key).ToHashSet();
        // overlaps[i, j] counts the titles cards i and j share. It is kept symmetric and the
        // diagonal is unused.
        var overlaps = new int[n, n];
        for (int i = 0; i < n; i++)
        for (int j = 0; j < i; j++)
            overlaps[i, j] = overlaps[j, i] = sets[i].Count(membership[j].Contains);

        bool acceptedChange = false;
        // Up to 200 cards this gives 25,000 attempts. Beyond that it gives 5,000,000 / n, for
        // example 10,000 for 500 cards, which caps the total third-card work near five million.
        int iterations = Math.Min(25_000, 5_000_000 / Math.Max(1, n));
        for (int attempt = 0; attempt < iterations; attempt++)
        {
            int cardA = random.Next(n), cardB = random.Next(n);
            if (cardA == cardB) continue;
            int posA = random.Next(TitlesPerCard), posB = random.Next(TitlesPerCard);
            int titleA = sets[cardA][posA], titleB = sets[cardB][posB];
            // A swap is skipped if it would put a title on a card that already has it.
            if (membership[cardA].Contains(titleB) || membership[cardB].Contains(titleA)) continue;

            // Only overlaps with third cards change. A and B still share the same titles, because
            // titleA moves to B and titleB moves to A, and neither was shared before.
            long delta = 0;
            for (int other = 0; other < n; other++)
            {
                if (other == cardA || other == cardB) continue;
                // Another card's overlap with A rises by one if it holds titleB and falls by one
                // if it holds titleA. Its overlap with B moves the opposite way.
                int change = (membership[other].Contains(titleB) ? 1 : 0) - (membership[other].Contains(titleA) ? 1 : 0);
                delta += Penalty(overlaps[cardA, other] + change) - Penalty(overlaps[cardA, other]);
                delta += Penalty(overlaps[cardB, other] - change) - Penalty(overlaps[cardB, other]);
            }
            // Only swaps that strictly lower the penalty are tried.
            if (delta >= 0) continue;

            string oldA = Key(sets[cardA]), oldB = Key(sets[cardB]);
            sets[cardA][posA] = titleB;
            sets[cardB][posB] = titleA;
            string newA = Key(sets[cardA]), newB = Key(sets[cardB]);
            // The swap is reverted if either changed card would equal an existing card.
            if (seen.Contains(newA) || seen.Contains(newB))
            {
                sets[cardA][posA] = titleA;
                sets[cardB][posB] = titleB;
                continue;
            }

            seen.Remove(oldA); seen.Remove(oldB);
            seen.Add(newA); seen.Add(newB);
            acceptedChange = true;
            membership[cardA].Remove(titleA); membership[cardA].Add(titleB);
            membership[cardB].Remove(titleB); membership[cardB].Add(titleA);
            // Third cards' membership did not change, so change is computed here the same way as
            // in the delta loop.
            for (int other = 0; other < n; other++)
            {
                if (other == cardA || other == cardB) continue;
                int change = (membership[other].Contains(titleB) ? 1 : 0) - (membership[other].Contains(titleA) ? 1 : 0);
                overlaps[cardA, other] = overlaps[other, cardA] += change;
                overlaps[cardB, other] = overlaps[other, cardB] -= change;
            }
        }

        if (acceptedChange && !ImprovesFirstBingo(original, sets, random))
            for (int i = 0; i < n; i++) original[i].CopyTo(sets[i], 0);
    }

    /// <summary>
    /// Compares both card sets on the same random draw orders. A sample scores +1 when only the
    /// original has a tied first Bingo and −1 when only the candidate does.
    /// </summary>
    private static bool ImprovesFirstBingo(int[][] original, int[][] candidate, Random random)
    {
        const int samples = 2048;
        // Titles are renumbered 0..k−1 so ranks can be an array. Swaps only move titles between
        // cards, so every candidate id is present.
        var ids = original.SelectMany(c => c).Distinct().Select((id, index) => (id, index)).ToDictionary(t => t.id, t => t.index);
        var before = original.Select(c => c.Select(id => ids[id]).ToArray()).ToArray();
        var after = candidate.Select(c => c.Select(id => ids[id]).ToArray()).ToArray();
        var order = Enumerable.Range(0, ids.Count).ToArray();
        var ranks = new int[ids.Count];
        int delta = 0, variance = 0;
        for (int sample = 0; sample < samples; sample++)
        {
            random.Shuffle(order);
            // ranks[title] is the position at which that title is drawn in this sample.
            for (int i = 0; i < order.Length; i++) ranks[order[i]] = i;
            int value = (TiedFirst(before) ? 1 : 0) - (TiedFirst(after) ? 1 : 0);
            // delta sums the scores and variance sums their squares. For example, delta 40 and
            // variance 100 give a standard error near 9.96, so 40 > 19.9 and the candidate is
            // accepted.
            delta += value; variance += value * value;
        }
        // Accept the candidate only if it lowers tied first Bingos by more
        // than two standard errors over the sampled draw orders.
        return delta > 2 * Math.Sqrt(variance - (double)delta * delta / samples);
        // A card is complete when its last title is drawn, which is the maximum rank among its
        // titles. The result is true when two or more cards complete at the earliest such draw.
        bool TiedFirst(int[][] cards)
        {
            int best = int.MaxValue, count = 0;
            foreach (var card in cards)
            {
                int draw = 0;
                foreach (int id in card) draw = Math.Max(draw, ranks[id]);
                if (draw < best) { best = draw; count = 1; }
                else if (draw == best) count++;
            }
            return count > 1;
        }
    }

    /// <summary>
    /// Each page holds one or two cards, so with two per page an odd count leaves one card on the
    /// last page. Freezing makes each image read-only and usable from other threads.
    /// </summary>
    public static IReadOnlyList<DrawingImage> PreparePages(BingoBatch batch, int cardsPerPage, BingoPrintStyle style = BingoPrintStyle.Classic)
    {
        if (cardsPerPage is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(cardsPerPage));
        var pages = new List<DrawingImage>();
        for (int offset = 0; offset < batch.Cards.Count; offset += cardsPerPage)
        {
            var image = new DrawingImage(DrawPage(batch, offset, cardsPerPage, PageSize, style));
            image.Freeze();
            pages.Add(image);
        }
        return pages;
    }

    public static FixedDocument CreateDocument(BingoBatch batch, int cardsPerPage, BingoPrintStyle style = BingoPrintStyle.Classic) =>
        CreateDocument(PreparePages(batch, cardsPerPage, style));

    /// <summary>
    /// Each image is stretched over a white FixedPage of the A4 size.
    /// </summary>
    public static FixedDocument CreateDocument(IReadOnlyList<DrawingImage> pages)
    {
        var document = new FixedDocument();
        var size = PageSize;
        document.DocumentPaginator.PageSize = size;
        foreach (var image in pages)
        {
            var page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
            page.Children.Add(new System.Windows.Controls.Image { Source = image, Width = size.Width, Height = size.Height });
            document.Pages.Add(new PageContent { Child = page });
        }
        return document;
    }

    private static DrawingGroup DrawPage(BingoBatch batch, int offset, int perPage, Size size, BingoPrintStyle style)
    {
        var group = new DrawingGroup();
        using var dc = group.Open();
        dc.DrawRectangle(Brushes.White, null, new(size));
        // The page keeps a 40 margin at top and bottom and a 28 gap between cards. With two cards,
        // each gets (1122.52 − 80 − 28) / 2 ≈ 507.3.
        double cardHeight = (size.Height - 80 - (perPage - 1) * 28) / perPage;
        for (int n = 0; n < perPage && offset + n < batch.Cards.Count; n++)
        {
            var card = batch.Cards[offset + n];
            double y = 40 + n * (cardHeight + 28), width = size.Width - 80;
            bool graphic = style == BingoPrintStyle.Graphic;
            var ink = graphic ? new SolidColorBrush(Color.FromRgb(28, 57, 68)) : Brushes.Black;
            var line = graphic ? new SolidColorBrush(Color.FromRgb(140, 180, 193)) : Brushes.Black;
            var soft = graphic ? new SolidColorBrush(Color.FromRgb(65, 103, 116)) : Brushes.Black;
            // In graphic style the header image spans the full width at its aspect ratio, capped
            // at 64 high.
            double imageHeight = graphic ? Math.Min(64, width * HeaderImage.Value.PixelHeight / HeaderImage.Value.PixelWidth) : 0;
            // top is the space above the grid: the image plus 10 in graphic style, or 42 in
            // classic style for the title and the rule at y + 35.
            double top = graphic ? imageHeight + 10 : 42;
            if (graphic)
            {
                var blue = new SolidColorBrush(Color.FromRgb(22, 107, 136));
                var panel = new SolidColorBrush(Color.FromRgb(224, 242, 249));
                dc.DrawRectangle(panel, new(blue, 1.2), new(32, y - 8, width + 16, cardHeight + 12));
                var image = HeaderImage.Value;
                double imageWidth = imageHeight * image.PixelWidth / image.PixelHeight;
                dc.DrawImage(image, new(40, y, imageWidth, imageHeight));
                dc.DrawLine(new(blue, 0.6), new(40, y + imageHeight + 5), new(40 + width, y + imageHeight + 5));
            }
            if (!graphic)
            {
                DrawText(dc, batch.PlaylistName, new(50, y, width * .65 - 10, 28), 22, 9, false, ink, true);
                dc.DrawLine(new(Brushes.Black, 2), new(40, y + 3), new(40, y + 25));
                dc.DrawLine(new(Brushes.Black, .8), new(40, y + 35), new(40 + width, y + 35));
            }
            // The card number box fills the right 30% of the width. In graphic style it is centred
            // vertically on the header image.
            var number = new Rect(40 + width * .7, y + (graphic ? (imageHeight - 28) / 2 : 0), width * .3, 28);
            dc.DrawRoundedRectangle(Brushes.White, new(line, .6), number, 4, 4);
            DrawText(dc, DesktopText.Format("UI_CARD_0_000_9444a214", card.Number), number, 18, 12, true, ink, true);
            // The bottom 28 is kept for the footer. A single classic card gets cells of about
            // 142.7 × 243.1.
            double gridY = y + top, cellW = width / Columns, cellH = (cardHeight - top - 28) / Rows;
            for (int i = 0; i < TitlesPerCard; i++)
            {
                // Cells run row by row: i = 7 lands in column 2, row 1.
                var r = new Rect(40 + i % Columns * cellW, gridY + i / Columns * cellH, cellW, cellH);
                dc.DrawRectangle(Brushes.White, new(line, graphic ? .6 : .45), r);
                // The text is inset 9 on each side, and 34 is kept at the bottom for the rule and
                // the three boxes.
                DrawText(dc, card.Cells[i], new(r.X + 9, r.Y + 9, r.Width - 18, r.Height - 34), perPage == 1 ? 20 : 16, 9, true, ink);
                dc.DrawLine(new(line, .4), new(r.X + r.Width * .3, r.Bottom - 23), new(r.X + r.Width * .7, r.Bottom - 23));
                // Three 11-wide boxes are 21 apart, spanning 2 × 21 + 11 = 53, and (r.Width − 53)
                // / 2 centres them.
                for (int draw = 0; draw < 3; draw++)
                    dc.DrawRectangle(null, new(soft, .6), new(r.X + (r.Width - 53) / 2 + draw * 21, r.Bottom - 18, 11, 11));
            }
            if (!graphic) dc.DrawRectangle(null, new(Brushes.Black, .9), new(40, gridY, width, cellH * Rows));
            DrawText(dc, DesktopText.Format("UI_Media_Board_0_1_000_f3d7055d", batch.Code, card.Number), new(40, y + cardHeight - 20, width, 18), 9, 9, true, soft);
        }
        return group;
    }

    /// <summary>
    /// Shrinks the font in steps of 0.5 from preferred to minimum until the wrapped text fits the
    /// box, then centres it vertically. The MinWidth check rejects any size at which a single word
    /// is wider than the box. If even the minimum size fails, the exception aborts preparation of
    /// the whole page.
    /// </summary>
    private static void DrawText(DrawingContext dc, string text, Rect box, double preferred, double minimum, bool centered, Brush ink = null, bool semibold = false)
    {
        for (double size = preferred; size >= minimum; size -= .5)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new(new FontFamily("Segoe UI"), FontStyles.Normal, semibold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, ink ?? Brushes.Black, 1)
            {
                MaxTextWidth = box.Width, Trimming = TextTrimming.None, TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left
            };
            if (formatted.Height <= box.Height && formatted.WidthIncludingTrailingWhitespace <= box.Width && formatted.MinWidth <= box.Width)
            {
                dc.DrawText(formatted, new(box.X, box.Y + (box.Height - formatted.Height) / 2));
                return;
            }
        }
        throw new InvalidOperationException(DesktopText.Format("UI_Text_is_too_long_to_b27473f8", text));
    }

    /// <summary>
    /// Loaded once, on first use by a graphic page. OnLoad reads the whole bitmap during EndInit,
    /// and freezing lets every page share it.
    /// </summary>
    private static readonly Lazy<BitmapSource> HeaderImage = new(() =>
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new("pack://application:,,,/SoundBoard.App;component/Assets/Print/bingo-music.png");
        image.EndInit(); image.Freeze(); return image;
    });
}
