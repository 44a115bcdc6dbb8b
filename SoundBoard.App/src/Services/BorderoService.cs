/*
 * Turns playlists into printable song rows and lays them out on fixed-size pages. Collect walks
 * each playlist's buttons, keeps only songs that can be printed, and throws if any kept song has
 * no text or if no row is left. Its rows are passed to PreparePages, which draws page after page
 * until every row is placed. Each page has a title, a subtitle for the selection mode, a column
 * header and a footer.
 */
using System.Globalization;
using System.Windows.Media;
using System.Windows;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public sealed record BorderoRow(string Text, string Playlist);

public static class BorderoService
{
    public static IReadOnlyList<BorderoRow> Collect(IEnumerable<Playlist> playlists, bool playedOnly)
    {
        var rows = new List<BorderoRow>();
        foreach (var playlist in playlists)
        {
            // In played-only mode, a playlist counts only if DimPlayedButtons is set, and within
            // it only buttons with HasBeenPlayed.
            if (playedOnly && !playlist.DimPlayedButtons) continue;
            foreach (var button in playlist.Buttons)
            {
                if (button.IsPlaceholder || button.ButtonType == MediaButtonType.PlaylistButton ||
                    button.IsDmxOnly || button.MediaType == MediaType.Image || (playedOnly && !button.HasBeenPlayed))
                    continue;
                var text = PrintText.ForButton(button);
                // One kept song with blank print text aborts the whole collection instead of
                // printing an empty row.
                if (string.IsNullOrWhiteSpace(text))
                    throw new InvalidOperationException(DesktopText.Format("UI_A_song_in_playlist_0_e9b00680", playlist.Name));
                rows.Add(new BorderoRow(text, playlist.Name));
            }
        }
        if (rows.Count == 0)
            throw new InvalidOperationException(playedOnly ? DesktopText.Get("UI_No_played_songs_in_playlists_644db414") : DesktopText.Get("UI_Select_at_least_one_playlist_c2b4534b"));
        return rows;
    }

    /// <summary>
    /// Text wraps at MaxTextWidth and is never trimmed, so a word wider than the column shows up in
    /// MinWidth instead of being cut off.
    /// </summary>
    private static FormattedText Text(string value, double width, double size = 12) => new(
        value, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, Brushes.Black, 1)
    { MaxTextWidth = width, Trimming = TextTrimming.None };

    public static IReadOnlyList<DrawingImage> PreparePages(IReadOnlyList<BorderoRow> rows, bool playedOnly)
    {
        if (rows.Count == 0) throw new InvalidOperationException(DesktopText.Get("UI_No_songs_to_print_d8351b27"));
        var page = MusicBingoService.PageSize;
        const double margin = 40, playlistWidth = 190;
        const int numberWidth = 40;
        // For example, a page 800 wide leaves 800 - 80 - 40 - 190 = 490 for the song column.
        var textWidth = page.Width - (margin * 2) - numberWidth - playlistWidth;
        var pages = new List<DrawingImage>();
        // Only the inner loop advances index, and each pass through this loop produces exactly one
        // page.
        for (var index = 0; index < rows.Count;)
        {
            var group = new DrawingGroup();
            using (var c = group.Open())
            {
                c.DrawRectangle(Brushes.White, null, new Rect(page));
                c.DrawText(Text("Borderò", page.Width - (margin * 2), 22), new Point(margin, margin));
                c.DrawText(Text(playedOnly ? DesktopText.Get("UI_Played_songs_Dim_played_buttons_93398472") : DesktopText.Get("UI_Selected_playlists_31b76ae8"), page.Width - (margin * 2)), new Point(margin, 76));
                var y = (double)104;
                c.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(margin, y, page.Width - (margin * 2), 28));
                c.DrawText(Text("#", numberWidth), new Point(margin + 8, y + 6));
                c.DrawText(Text(DesktopText.Get("UI_Text_71988c4d"), textWidth), new Point(margin + numberWidth + 8, y + 6));
                c.DrawText(Text(DesktopText.Get("UI_Playlist_7af36c50"), playlistWidth), new Point(page.Width - margin - playlistWidth + 8, y + 6));
                y += 28;
                for (; index < rows.Count; index++)
                {
                    var row = rows[index];
                    var number = Text((index + 1).ToString(), numberWidth);
                    var song = Text(row.Text, textWidth - 16);
                    var selectedPlaylist = Text(row.Playlist, playlistWidth - 16);
                    // Row height is the taller wrapped cell plus 16 padding, with a floor of 30.
                    var rowHeight = Math.Max(30, Math.Max(song.Height, selectedPlaylist.Height) + 16);
                    // Rows start at y = 132 and must end by page.Height - 60, so a fresh page has
                    // page.Height - 192 free. Any row that passes this check therefore fits on an
                    // empty page, so every page takes at least one row and the loop ends.
                    if (rowHeight > page.Height - 212 || song.MinWidth > textWidth - 16 || selectedPlaylist.MinWidth > playlistWidth - 16)
                        throw new InvalidOperationException(DesktopText.Format("UI_Text_is_too_long_to_38cb6ceb", row.Text));
                    // The break leaves index on the row that did not fit, so that row starts the
                    // next page. The reserve keeps rows above the footer at page.Height - 36.
                    if (y + rowHeight > page.Height - margin - 20) break;
                    c.DrawText(number, new Point(margin + 8, y + 8));
                    c.DrawText(song, new Point(margin + numberWidth + 8, y + 8));
                    c.DrawText(selectedPlaylist, new Point(page.Width - margin - playlistWidth + 8, y + 8));
                    y += rowHeight;
                    c.DrawLine(new Pen(Brushes.LightGray, .7), new Point(margin, y), new Point(page.Width - margin, y));
                }
                // pages.Count + 1 is the 1-based number of this page, since it is added only after
                // drawing.
                c.DrawText(Text(DesktopText.Format("UI_Media_Board_0_songs_Page_8285a7f7", rows.Count, pages.Count + 1), page.Width - (margin * 2), 10), new Point(margin, page.Height - 36));
            }
            var frozen = new DrawingImage(group);
            // Freezing makes the drawing read-only and usable from other threads.
            frozen.Freeze();
            pages.Add(frozen);
        }
        return pages;
    }
}
