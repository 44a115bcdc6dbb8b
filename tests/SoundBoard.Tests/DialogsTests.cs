using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

public class ButtonTagsTests
{
    [Fact]
    public void SearchNeedsTheQueryInLabelNotesOrTagsAndEverySelectedTag()
    {
        var rock = new MediaButton { Label = "Intro", FilePath = "a.mp3", Tags = ["Rock", "Live"] };
        var pop = new MediaButton { Label = "Outro", FilePath = "b.mp3", Notes = "encore", Tags = ["Pop"] };
        Playlist[] playlists = [new() { Buttons = [rock, pop, new MediaButton { Tags = ["Rock"] }] }];

        Assert.Equal([rock], ButtonTags.Search(playlists, "", ["rock"]));
        Assert.Equal([rock], ButtonTags.Search(playlists, "liv", []));
        Assert.Equal([pop], ButtonTags.Search(playlists, "ENCORE", []));
        Assert.Empty(ButtonTags.Search(playlists, "intro", ["Rock", "Pop"]));
    }

    [Fact]
    public void IncomingTagsTakeTheLibrarySpellingAndTheCatalogueFollowsTagChanges()
    {
        var button = new MediaButton { Tags = ["Rock"] };
        var local = new System.Collections.ObjectModel.ObservableCollection<Playlist> { new() { Buttons = [button] } };
        var incoming = new Playlist { Buttons = [new MediaButton { Tags = ["  ROCK ", "new\twave", "New Wave", ""] }] };

        ButtonTags.Reconcile([incoming], local);
        Assert.Equal(["Rock", "new wave"], incoming.Buttons[0].Tags);

        Assert.Equal(["Rock"], ButtonTags.Catalog(local));
        button.Tags = ["Jazz", "jazz"];
        Assert.Equal(["Jazz"], ButtonTags.Catalog(local));
        local.Add(incoming);
        Assert.Equal(["Jazz", "new wave", "Rock"], ButtonTags.Suggest(local, ""));
    }
}

public class BulkButtonTimingsTests
{
    [Theory]
    [InlineData("1,5", true, 1.5)]
    [InlineData(" 2.25 ", true, 2.25)]
    [InlineData("-1", false, 0)]
    [InlineData("1e3", false, 0)]
    [InlineData("1.000,5", false, 0)]
    [InlineData("", false, 0)]
    public void SecondsAreParsedWithEitherDecimalSeparatorAndNeverNegative(string text, bool valid, double seconds)
    {
        Assert.Equal(valid, BulkButtonTimings.TrySeconds(text, out var value));
        if (valid) Assert.Equal(seconds, value);
    }

    [Fact]
    public void OnlyCompletePairsAreApplied()
    {
        var button = new MediaButton { ImageStartSeconds = 1, ImageDurationSeconds = 2, TextStartSeconds = 3, TextDurationSeconds = 4 };

        new BulkButtonTimings(5, 6, 7, null).ApplyTo(button);

        Assert.Equal((5d, 6d, 3d, 4d), (button.ImageStartSeconds, button.ImageDurationSeconds, button.TextStartSeconds, button.TextDurationSeconds));
    }
}

public class PlaylistDurationTests
{
    [Fact]
    public void SumsPlayableSegmentsAndCountsUnknownAndLoopingContent()
    {
        var timeline = Guid.NewGuid();
        var playlist = new Playlist
        {
            Buttons =
            [
                new MediaButton { FilePath = "a.mp3", MediaType = MediaType.Audio, StartTime = 5, FileDurationSeconds = 60, EndTime = 40 },
                new MediaButton { FilePath = "b.mp4", MediaType = MediaType.Video, FileDurationSeconds = 30, IsLoopEnabled = true },
                new MediaButton { FilePath = "c.mp3", MediaType = MediaType.Audio, IsLoopEnabled = true },
                new MediaButton { FilePath = "d.png", MediaType = MediaType.Image, FileDurationSeconds = 9 },
                new MediaButton { ButtonType = MediaButtonType.PlaylistButton, FileDurationSeconds = 9 },
                new MediaButton { DmxTimelineId = timeline },
                new MediaButton { DmxTimelineId = Guid.NewGuid() },
                new MediaButton()
            ]
        };

        var summary = PlaylistDuration.Calculate(playlist, id => id == timeline ? new DmxTimelineDocument(1, "Show", [], Loop: true) : null);

        Assert.Equal(new PlaylistDurationSummary(65, 3, 3, 2, false), summary);
    }

    [Theory]
    [InlineData(30, 0, 0, false, "<1 min")]
    [InlineData(3725, 0, 0, false, "UI_0_h_1_min_379c310d")]
    [InlineData(120, 1, 0, false, "UI_0_min_96d15cf8 *")]
    [InlineData(0, 0, 0, true, "UI_0_min_96d15cf8UI_loop_0f1259ff")]
    public void DisplayMarksUnknownAndLoopingContent(double seconds, int unknown, int loops, bool playlistLoop, string display) =>
        Assert.Equal(display, new PlaylistDurationSummary(seconds, 1, loops, unknown, playlistLoop).Display);
}

public sealed class DialogsViewModelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("soundboard-dialogs-").FullName;
    private readonly Fake<IMediaService> _media = Fake<IMediaService>.Create();

    public void Dispose() => Directory.Delete(_folder, true);

    private MainWindowViewModel CreateViewModel(params Playlist[] playlists) => new(playlists.ToList(), new AppSettings(),
        new PlaylistsService(_folder), _media.Service, Fake<IAudioService>.Create().Service, new MediaLibraryService(_folder),
        new KeyboardShortcutService(), Fake<IToastService>.Create().Service);

    [Fact]
    public void PlayedMarksLastOnlyWhereThePlaylistKeepsThemAndResetClearsThem()
    {
        var kept = new Playlist { SavePlayedButtonsOnDisk = true, Buttons = [new MediaButton { HasBeenPlayed = true }] };
        var dropped = new Playlist { Buttons = [new MediaButton { HasBeenPlayed = true }] };

        var vm = CreateViewModel(kept, dropped);
        Assert.Equal((true, false), (kept.Buttons[0].HasBeenPlayed, dropped.Buttons[0].HasBeenPlayed));

        vm.ResetPlaylistHistory(kept);
        Assert.False(new PlaylistsService(_folder).Load()[0].Buttons[0].HasBeenPlayed);
    }

    [Fact]
    public void MoveTakesTheSelectedButtonToTheChosenPlaylist()
    {
        var button = new MediaButton { Label = "Song", FilePath = "a.mp3" };
        var source = new Playlist { Name = "A", Buttons = [button], ButtonIds = [button.Id] };
        var vm = CreateViewModel(source, new Playlist { Name = "B" });
        vm.SelectedButton = button;

        vm.MoveSelectedButtonCommand.Execute(vm.Playlists[1]);

        var saved = new PlaylistsService(_folder).Load();
        Assert.Equal((0, 0), (saved[0].Buttons.Count, saved[0].ButtonIds.Count));
        Assert.Equal(button.Id, Assert.Single(saved[1].Buttons).Id);
        Assert.Equal([button.Id], saved[1].ButtonIds);
        Assert.Empty(vm.FilteredButtons);
    }

    [Theory]
    [InlineData(true, 58.0, 1)]
    [InlineData(true, 50.0, 0)]
    [InlineData(false, 58.0, 0)]
    public void LoopingVideoStartsAgainWithACrossfadeOnceItReachesTheFade(bool mix, double position, int restarts)
    {
        var path = Path.Combine(_folder, "clip.mp4");
        File.WriteAllText(path, "clip");
        var video = new MediaButton { FilePath = path, MediaType = MediaType.Video, IsLoopEnabled = true };
        CreateViewModel(new Playlist { IsMixOnTransitionEnabled = mix, CrossfadeDuration = 3, Buttons = [video] });
        _media.Returns["get_CurrentMedia"] = video;
        _media.Returns["GetDuration"] = TimeSpan.FromSeconds(60);

        _media.Raise("PositionChanged", position);

        Assert.Equal(restarts, _media.Calls("PlayAsync").Count());
    }
}
