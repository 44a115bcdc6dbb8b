/*
 * Tests two printable outputs built from playlists. MusicBingoService.Generate turns a playlist's
 * song titles into numbered bingo cards, and BorderoService.Collect lists songs with their
 * playlist's name. Songs builds a playlist of plain media buttons labelled Song 1 to Song count.
 * Bad input is checked through the message key of the InvalidOperationException thrown.
 */
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.Tests;

public class PrintTests
{
    private static Playlist Songs(int count, string name = "Party") => new()
    {
        Name = name,
        Buttons = [.. Enumerable.Range(1, count).Select(i => new MediaButton { Label = $"Song {i}", FilePath = $"song{i}.mp3" })]
    };

    [Fact]
    public void BingoCardsAreDistinctAndUseEveryTitleEvenly()
    {
        var playlist = Songs(40);
        playlist.Buttons.Add(new MediaButton { Label = "Empty slot", IsPlaceholder = true });
        // Neither the placeholder nor the playlist link becomes a title: exactly the 40 songs are
        // used.
        playlist.Buttons.Add(new MediaButton { Label = "Other list", FilePath = "x", ButtonType = MediaButtonType.PlaylistButton });

        var batch = MusicBingoService.Generate(playlist, 500);

        Assert.Equal(("Party", 500), (batch.PlaylistName, batch.Cards.Count));
        Assert.Equal(Enumerable.Range(1, 500), batch.Cards.Select(c => c.Number));
        Assert.All(batch.Cards, c => Assert.Equal(MusicBingoService.TitlesPerCard, c.Cells.Distinct().Count()));
        // Sorting each card's cells before joining compares cards as sets, so the same titles in
        // another order still count as a duplicate.
        Assert.Equal(500, batch.Cards.Select(c => string.Join("|", c.Cells.Order())).Distinct().Count());
        var uses = batch.Cards.SelectMany(c => c.Cells).CountBy(t => t).ToDictionary();
        Assert.Equal(40, uses.Count);
        // Uses per title differ by at most one; for example, 500 cards of TitlesPerCard cells
        // spread over 40 titles.
        Assert.True(uses.Values.Max() - uses.Values.Min() <= 1);
        Assert.Single(MusicBingoService.Generate(playlist, 1).Cards);
    }

    [Theory]
    [InlineData(40, 0, "UI_Choose_between_1_and_500_4a30652e")]
    [InlineData(40, 501, "UI_Choose_between_1_and_500_4a30652e")]
    [InlineData(19, 1, "UI_At_least_20_buttons_with_20a620ef")]
    [InlineData(21, 22, "UI_This_playlist_allows_only_0_e485fcc4")]
    public void BingoRefusesCountsOutsideTheLimitsAndTooFewTitles(int titles, int cards, string message)
    {
        var error = Assert.Throws<InvalidOperationException>(() => MusicBingoService.Generate(Songs(titles), cards));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void BorderoListsPlayedSongsOfDimmingPlaylistsOrAllSongsOfChosenOnes()
    {
        var dimming = new Playlist { Name = "Live", DimPlayedButtons = true };
        dimming.Buttons = [
            new MediaButton { Label = "Label", OverlayText = "  Opening  ", FilePath = "a.mp3", HasBeenPlayed = true },
            new MediaButton { Label = "Unplayed", FilePath = "b.mp3" },
            new MediaButton { Label = "Picture", FilePath = "c.png", MediaType = MediaType.Image, HasBeenPlayed = true },
            new MediaButton { Label = "Lights", DmxTimelineId = Guid.NewGuid(), HasBeenPlayed = true },
            new MediaButton { Label = "Link", FilePath = "x", ButtonType = MediaButtonType.PlaylistButton, HasBeenPlayed = true }];
        var plain = Songs(1, "Plain");
        plain.Buttons[0].HasBeenPlayed = true;

        // With playedOnly, only the dimming playlist's played songs are listed, so the plain
        // playlist's played song is left out; overlay text wins over the label and is trimmed;
        // images, DMX buttons and links never appear.
        Assert.Equal([new BorderoRow("Opening", "Live")], BorderoService.Collect([dimming, plain], playedOnly: true));
        // Without playedOnly every song of each playlist is listed, played or not, in playlist
        // order.
        Assert.Equal([new("Opening", "Live"), new("Unplayed", "Live"), new("Song 1", "Plain")], BorderoService.Collect([dimming, plain], playedOnly: false));
    }

    [Fact]
    public void BorderoRefusesBlankSongsAndEmptyResults()
    {
        var blank = new Playlist { Name = "Live", Buttons = [new MediaButton { FilePath = "a.mp3", OverlayText = " " }] };

        // A song whose overlay text is blank and which has no label throws rather than being
        // skipped.
        Assert.Equal("UI_A_song_in_playlist_0_e9b00680", Assert.Throws<InvalidOperationException>(() => BorderoService.Collect([blank], false)).Message);
        Assert.Equal("UI_No_played_songs_in_playlists_644db414", Assert.Throws<InvalidOperationException>(() => BorderoService.Collect([Songs(3)], true)).Message);
        Assert.Equal("UI_Select_at_least_one_playlist_c2b4534b", Assert.Throws<InvalidOperationException>(() => BorderoService.Collect([], false)).Message);
    }
}
