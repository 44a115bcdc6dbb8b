/*
 * Builds a "Borderò" song list from playlist buttons and renders it as fixed-size printable pages.
 * Collect filters the buttons into text/playlist rows and fails when none qualify. PreparePages
 * then lays those rows out top to bottom into a two-column table, starting a new frozen
 * DrawingImage whenever the next row would cross the bottom margin.
 */
using System.Windows;
using System.Windows.Media;
using SoundBoard.App.Models;
namespace SoundBoard.App.Services;
public sealed record BorderoRow(string Text, string Playlist);
public static class BorderoService {
    /// <summary>
    /// With playedOnly, only playlists that dim played buttons are read, and only buttons already
    /// played are kept. Placeholders, playlist-link buttons, DMX-only buttons and images are always
    /// skipped.
    /// </summary>
    public static IReadOnlyList<BorderoRow> Collect(IEnumerable<Playlist> playlists, bool playedOnly) {
        var rows = new List<BorderoRow>();
        foreach (var playlist in playlists.Where(playlist => !playedOnly || playlist.DimPlayedButtons))
            foreach (var button in playlist.Buttons.Where(button => !button.IsPlaceholder && button.ButtonType != MediaButtonType.PlaylistButton && !button.IsDmxOnly && button.MediaType != MediaType.Image && (!playedOnly || button.HasBeenPlayed))) {
                var text = PrintText.ForButton(button);
                // A blank print text aborts the whole collection rather than printing an empty
                // row.
                if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException(DesktopText.Format("UI_A_song_in_playlist_0_e9b00680", playlist.Name));
                rows.Add(new BorderoRow(text, playlist.Name));
            }
        if (rows.Count == 0) throw new InvalidOperationException(playedOnly ? DesktopText.Get("UI_No_played_songs_in_playlists_644db414") : DesktopText.Get("UI_Select_at_least_one_playlist_c2b4534b"));
        return rows;
    }
    /// <summary>
    /// Trimming is None, so text wraps at MaxTextWidth and grows taller instead of being cut.
    /// </summary>
    static FormattedText Text(string value, double width, double size = 12) => new(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, Brushes.Black, 1) { MaxTextWidth = width, Trimming = TextTrimming.None };
    public static IReadOnlyList<DrawingImage> PreparePages(IReadOnlyList<BorderoRow> rows, bool playedOnly) {
        if (rows.Count == 0) throw new InvalidOperationException(DesktopText.Get("UI_No_songs_to_print_d8351b27"));
        // Margins are 40 on each side, and the playlist column is fixed at 190. For example, a
        // page 800 wide gives width 720 and titleWidth 720 − 40 − 190 = 490.
        var page = MusicBingoService.PageSize; double width = page.Width - 80, playlistWidth = 190, titleWidth = width - 40 - playlistWidth;
        var images = new List<DrawingImage>();
        // The index i is shared with the inner loop: it advances only as rows are drawn, so each
        // outer pass resumes at the first row that did not fit.
        for (int i = 0; i < rows.Count;) {
            var drawing = new DrawingGroup();
            using (var ctx = drawing.Open()) {
                ctx.DrawRectangle(Brushes.White, null, new Rect(page));
                ctx.DrawText(Text("Borderò", width, 22), new Point(40, 40));
                ctx.DrawText(Text(playedOnly ? DesktopText.Get("UI_Played_songs_Dim_played_buttons_93398472") : DesktopText.Get("UI_Selected_playlists_31b76ae8"), width), new Point(40, 76));
                double top = 104;
                ctx.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(40, top, width, 28));
                ctx.DrawText(Text("#", 40), new Point(48, top + 6));
                ctx.DrawText(Text(DesktopText.Get("UI_Text_71988c4d"), titleWidth), new Point(88, top + 6));
                ctx.DrawText(Text(DesktopText.Get("UI_Playlist_7af36c50"), playlistWidth), new Point(80 + titleWidth + 8, top + 6));
                top += 28;
                for (; i < rows.Count; i++) {
                    var row = rows[i];
                    var song = Text(row.Text, titleWidth - 16); var playlistText = Text(row.Playlist, playlistWidth - 16);
                    // Each row is at least 30 high; otherwise it is the taller of its two cells
                    // plus 8 of padding above and below.
                    double height = Math.Max(30, Math.Max(song.Height, playlistText.Height) + 16);
                    // The table starts at 132 on a fresh page. Rejecting rows taller than
                    // page.Height − 212 guarantees that any row fits on an empty page, so the
                    // outer loop always makes progress. A MinWidth over the column means one
                    // unbreakable word is wider than the cell.
                    if (height > page.Height - 212 || song.MinWidth > titleWidth - 16 || playlistText.MinWidth > playlistWidth - 16) throw new InvalidOperationException(DesktopText.Format("UI_Text_is_too_long_to_38cb6ceb", row.Text));
                    // Leaving i unchanged defers this row to the next page.
                    if (top + height > page.Height - 60) break;
                    ctx.DrawText(Text((i + 1).ToString(), 40), new Point(48, top + 8));
                    ctx.DrawText(song, new Point(88, top + 8));
                    ctx.DrawText(playlistText, new Point(80 + titleWidth + 8, top + 8));
                    top += height;
                    ctx.DrawLine(new Pen(Brushes.LightGray, .7), new Point(40, top), new Point(page.Width - 40, top));
                }
                // The footer shows the total number of rows and this page's 1-based number.
                ctx.DrawText(Text(DesktopText.Format("UI_Media_Board_0_songs_Page_8285a7f7", rows.Count, images.Count + 1), width, 10), new Point(40, page.Height - 36));
            }
            // Freezing makes the finished page immutable before it is returned.
            var image = new DrawingImage(drawing); image.Freeze(); images.Add(image);
        }
        return images;
    }
}
