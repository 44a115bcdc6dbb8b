/*
 * Covers the pieces behind the dialogs: .sboard package export and import between two media
 * libraries, tag search and reconciliation, parsing of bulk timing input, playlist length
 * summaries, view model behaviour, and locally stored playlist groups. Each class that touches
 * disk works in its own temporary folder, which is deleted on dispose. The package tests export
 * from library "a" and import into library "b" under the same folder, so names can clash while
 * contents differ. The import's conflict callback is recorded to show exactly when it is asked.
 */
using System.IO.Compression;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

public sealed class SboardTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sboard-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes a file under "source", creating its subfolders, so the same file name can exist twice
    /// in different folders with different content.
    /// </summary>
    private string Source(string name, string content)
    {
        var path = Path.Combine(_folder, "source", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Exports one playlist whose idle image, audio and cover were first copied into library "a",
    /// so the package holds library files.
    /// </summary>
    private async Task<string> ExportAsync()
    {
        var library = new MediaLibraryService(Path.Combine(_folder, "a"));
        var playlist = new Playlist { Name = "Live", IdleImagePath = library.AddFile(Source("idle.png", "idle")) };
        playlist.Buttons.Add(new MediaButton { FilePath = library.AddFile(Source("song.mp3", "one")), CoverImagePath = library.AddFile(Source("cover.png", "cover")) });
        var package = Path.Combine(_folder, "live.sboard");
        await new SboardService(library, new AppSettings()).ExportAsync(package, [playlist]);
        return package;
    }

    [Theory]
    [InlineData(SboardFileConflictResolution.Replace, "song.mp3", "one")]
    [InlineData(SboardFileConflictResolution.Skip, "song.mp3", "two")]
    [InlineData(SboardFileConflictResolution.KeepBoth, "song (2).mp3", "one")]
    public async Task ImportBringsPlaylistsAndMediaAndAsksOnlyAboutOtherContentOfATakenName(
        SboardFileConflictResolution resolution, string expectedName, string expectedContent)
    {
        var package = await ExportAsync();
        var target = new MediaLibraryService(Path.Combine(_folder, "b"));
        // The target already holds an identical cover.png and a song.mp3 with other content;
        // AddFile stores "other/song.mp3" under the name song.mp3.
        target.AddFile(Source("cover.png", "cover"));
        var existing = target.AddFile(Source("other/song.mp3", "two"));
        var asked = new List<SboardFileConflict>();

        // The callback answers every conflict with this case's resolution and records what it was
        // asked.
        var result = await new SboardService(target, new AppSettings()).ImportAsync(package, null, conflict =>
        {
            asked.Add(conflict);
            return new(resolution);
        });

        // Only the audio is asked about, because the cover with equal content is reused without
        // asking; the two 3s equal the byte length of both "one" and "two".
        Assert.Equal([new SboardFileConflict("song.mp3", existing, 3, 3)], asked);
        var button = Assert.Single(Assert.Single(result.Playlists).Buttons);
        // Replace overwrites song.mp3 with the package copy, Skip keeps the library's file and
        // points the button at it, and KeepBoth adds "song (2).mp3".
        Assert.Equal(Path.Combine(target.GetAudioFolder(), expectedName), button.FilePath);
        Assert.Equal(expectedContent, File.ReadAllText(button.FilePath));
        // The cover and idle image are mapped to the target's image folder; the cover maps to the
        // identical file already there.
        Assert.Equal(Path.Combine(target.GetImageFolder(), "cover.png"), button.CoverImagePath);
        Assert.Equal(Path.Combine(target.GetImageFolder(), "idle.png"), result.Playlists[0].IdleImagePath);
        // The export carried no DMX timelines, so no DMX library comes back.
        Assert.Null(result.DmxLibrary);
        // Only KeepBoth leaves a second audio file in the folder.
        Assert.Equal(resolution == SboardFileConflictResolution.KeepBoth ? 2 : 1, Directory.GetFiles(target.GetAudioFolder()).Length);
    }

    [Fact]
    public async Task CancelledConflictStopsTheImportAndLeavesTheLibraryAsItWas()
    {
        var package = await ExportAsync();
        var target = new MediaLibraryService(Path.Combine(_folder, "b"));
        target.AddFile(Source("other/song.mp3", "two"));

        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            new SboardService(target, new AppSettings()).ImportAsync(package, null, _ => new(SboardFileConflictResolution.Cancel)));

        // The library's song.mp3 still holds "two" and no other audio file appeared, so a
        // cancelled import leaves nothing behind.
        Assert.Equal("two", File.ReadAllText(Assert.Single(Directory.GetFiles(target.GetAudioFolder()))));
    }

    [Fact]
    public async Task PackageOfAnotherFormatVersionIsRefused()
    {
        var package = Path.Combine(_folder, "next.sboard");
        // The package holds nothing but a manifest with another FormatVersion, which the import
        // must refuse.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            writer.Write("""{"FormatVersion":"2"}""");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SboardService(new MediaLibraryService(_folder), new AppSettings()).ImportAsync(package));
    }
}

public class ButtonTagsTests
{
    [Fact]
    public void SearchNeedsTheQueryInLabelNotesOrTagsAndEverySelectedTag()
    {
        var rock = new MediaButton { Label = "Intro", FilePath = "a.mp3", Tags = ["Rock", "Live"] };
        var pop = new MediaButton { Label = "Outro", FilePath = "b.mp3", Notes = "encore", Tags = ["Pop"] };
        Playlist[] playlists = [new() { Buttons = [rock, pop, new MediaButton { Tags = ["Rock"], IsPlaceholder = true }] }];

        // Tag filters ignore case, and the placeholder carrying the same tag is never returned.
        Assert.Equal([rock], ButtonTags.Search(playlists, "", ["rock"]));
        // The query also matches inside tags: "liv" finds "Live".
        Assert.Equal([rock], ButtonTags.Search(playlists, "liv", []));
        Assert.Equal([pop], ButtonTags.Search(playlists, "ENCORE", []));
        // Every selected tag must be present; no button has both Rock and Pop, so there is no
        // result even though the label matches.
        Assert.Empty(ButtonTags.Search(playlists, "intro", ["Rock", "Pop"]));
    }

    [Fact]
    public void IncomingTagsTakeTheLibrarySpellingAndTheCatalogueFollowsTagChanges()
    {
        var button = new MediaButton { Tags = ["Rock"] };
        var local = new System.Collections.ObjectModel.ObservableCollection<Playlist> { new() { Buttons = [button] } };
        var incoming = new Playlist { Buttons = [new MediaButton { Tags = ["  ROCK ", "new\twave", "New Wave", ""] }] };

        // Incoming tags are trimmed and their inner whitespace becomes a single space. A tag the
        // local playlists already use takes their spelling. Repeats that differ only in case keep
        // the first spelling, and empty tags are dropped.
        ButtonTags.Reconcile([incoming], local);
        Assert.Equal(["Rock", "new wave"], incoming.Buttons[0].Tags);

        // The catalogue lists each tag once, keeping the first spelling seen.
        Assert.Equal(["Rock"], ButtonTags.Catalog(local));
        button.Tags = ["Jazz", "jazz"];
        // The catalogue is read from the buttons on each call, so replacing a button's tags
        // changes it without any further step.
        Assert.Equal(["Jazz"], ButtonTags.Catalog(local));
        local.Add(incoming);
        // An empty prefix suggests every tag, ordered without regard to case.
        Assert.Equal(["Jazz", "new wave", "Rock"], ButtonTags.Suggest(local, ""));
    }
}

public class BulkButtonTimingsTests
{
    /// <summary>
    /// Comma and dot both work as the decimal separator, and surrounding spaces are ignored.
    /// Negatives, exponents, thousands separators and empty text are refused.
    /// </summary>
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
        // The value is checked only when parsing succeeded.
        if (valid) Assert.Equal(seconds, value);
    }

    [Fact]
    public void OnlyCompletePairsAreApplied()
    {
        var button = new MediaButton { ImageStartSeconds = 1, ImageDurationSeconds = 2, TextStartSeconds = 3, TextDurationSeconds = 4 };

        // Image start and duration are both given, so both are applied; the text pair lacks a
        // duration, so neither text value changes.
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
                new MediaButton { IsPlaceholder = true, DmxTimelineId = timeline }
            ]
        };

        // The lookup knows only the first timeline, which loops; any other id yields null.
        var summary = PlaylistDuration.Calculate(playlist, id => id == timeline ? new DmxTimelineDocument(1, "Show", [], Loop: true) : null);

        // The audio cut from 5 to 40 gives 35 s, and the looping video adds its 30 s, making 65;
        // the image and the playlist button add no time. The three loops are the video, the audio
        // with no length, and the found timeline. The two unknowns are that audio and the timeline
        // the lookup cannot find. The placeholder is ignored.
        Assert.Equal(new PlaylistDurationSummary(65, 3, 3, 2, false), summary);
    }

    /// <summary>
    /// Under a minute reads "&lt;1 min"; unknown content adds a trailing " *", and a looping
    /// playlist adds a second part to the text.
    /// </summary>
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

    /// <summary>
    /// Same construction as in CoreViewModelTests: real file services on this class's folder and
    /// recording fakes for media, audio and toasts.
    /// </summary>
    private MainWindowViewModel CreateViewModel(params Playlist[] playlists) => new(playlists.ToList(), new AppSettings(),
        new PlaylistsService(_folder), _media.Service, Fake<IAudioService>.Create().Service, new MediaLibraryService(_folder),
        new KeyboardShortcutService(), Fake<IToastService>.Create().Service);

    [Fact]
    public void PlayedMarksLastOnlyWhereThePlaylistKeepsThemAndResetClearsThem()
    {
        var kept = new Playlist { SavePlayedButtonsOnDisk = true, Buttons = [new MediaButton { HasBeenPlayed = true }] };
        var dropped = new Playlist { Buttons = [new MediaButton { HasBeenPlayed = true }] };

        var vm = CreateViewModel(kept, dropped);
        // Building the view model clears played marks on playlists that do not keep them on disk.
        Assert.Equal((true, false), (kept.Buttons[0].HasBeenPlayed, dropped.Buttons[0].HasBeenPlayed));

        vm.ResetPlaylistHistory(kept);
        // The reset is saved, so the kept playlist's mark is gone on disk.
        Assert.False(new PlaylistsService(_folder).Load()[0].Buttons[0].HasBeenPlayed);
    }

    [Fact]
    public void TagsGivenToAButtonTakeTheLibrarySpellingAndFilterTheButtons()
    {
        var tagged = new MediaButton { Label = "One", FilePath = "a.mp3", Tags = ["Rock"] };
        var button = new MediaButton { Label = "Two", FilePath = "b.mp3" };
        var vm = CreateViewModel(new Playlist { Buttons = [tagged, button, new MediaButton { Label = "Three", FilePath = "c.mp3" }] });
        vm.SelectedButton = button;

        // The tag takes the spelling already in use, "Rock", and " Live " is trimmed before it is
        // stored.
        vm.SetButtonTag("rock", true);
        vm.SetButtonTag(" Live ", true);
        // The filter, in any casing, matches the tag on both buttons.
        vm.SetTagFilter("ROCK", true);

        // Tag edits are saved at once; the selected button is the second in the playlist.
        Assert.Equal(["Rock", "Live"], new PlaylistsService(_folder).Load()[0].Buttons[1].Tags);
        Assert.Equal([tagged, button], vm.FilteredButtons);
        vm.SetButtonTag("ROCK", false);
        // Removing "ROCK" ignores case and takes the tag off the selected button, which then drops
        // out of the filtered list.
        Assert.Equal([tagged], vm.FilteredButtons);
    }

    [Fact]
    public void MoveTakesTheSelectedButtonToTheChosenPlaylist()
    {
        var button = new MediaButton { Label = "Song", FilePath = "a.mp3" };
        var source = new Playlist { Name = "A", Buttons = [button], ButtonIds = [button.Id] };
        var vm = CreateViewModel(source, new Playlist { Name = "B" });
        vm.SelectedButton = button;

        // The command's argument is the target playlist, and the selected button is what moves.
        vm.MoveSelectedButtonCommand.Execute(vm.Playlists[1]);

        var saved = new PlaylistsService(_folder).Load();
        // Both the button list and the id list of the source are emptied, and the target gains the
        // button under the same id.
        Assert.Equal((0, 0), (saved[0].Buttons.Count, saved[0].ButtonIds.Count));
        Assert.Equal(button.Id, Assert.Single(saved[1].Buttons).Id);
        Assert.Equal([button.Id], saved[1].ButtonIds);
        // The source is still the shown playlist, and it is now empty.
        Assert.Empty(vm.FilteredButtons);
    }

    [Fact]
    public async Task ButtonsPlayAtTheRateChosenInTheSettings()
    {
        var path = Path.Combine(_folder, "song.mp3");
        File.WriteAllText(path, "song");
        var button = new MediaButton { FilePath = path, MediaType = MediaType.Audio };
        var vm = CreateViewModel(new Playlist { Buttons = [button] });
        // The rate is read from settings at play time, after the view model was built.
        vm.AppSettings.PlaybackRate = 1.5;

        await vm.PlayCommand.ExecuteAsync(button);

        // The rate used is recorded on the button's execution.
        Assert.Equal(1.5, button.Execution?.PlaybackRate);
    }

    /// <summary>
    /// With a 60 s video and a 3 s crossfade the fade starts at 57 s. At 58 s the video restarts
    /// once when mixing on transition is on; 50 s is too early, and without mixing there is no
    /// restart here.
    /// </summary>
    [Theory]
    [InlineData(true, 58.0, 1)]
    [InlineData(true, 50.0, 0)]
    [InlineData(false, 58.0, 0)]
    public void LoopingVideoStartsAgainWithACrossfadeOnceItReachesTheFade(bool mix, double position, int restarts)
    {
        var path = Path.Combine(_folder, "clip.mp4");
        File.WriteAllText(path, "clip");
        var video = new MediaButton { FilePath = path, MediaType = MediaType.Video, IsLoopEnabled = true };
        // The view model is not kept; building it subscribes to the fake's events, which is all
        // this test needs.
        CreateViewModel(new Playlist { IsMixOnTransitionEnabled = mix, CrossfadeDuration = 3, Buttons = [video] });
        _media.Returns["get_CurrentMedia"] = video;
        _media.Returns["GetDuration"] = TimeSpan.FromSeconds(60);

        _media.Raise("PositionChanged", position);

        Assert.Equal(restarts, _media.Calls("PlayAsync").Count());
    }
}

public sealed class PlaylistGroupsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("soundboard-groups-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedGroupsComeBackAndDecideWhichPlaylistsShow()
    {
        var (live, other) = (Guid.NewGuid(), Guid.NewGuid());
        // Configure points the store at a file for this folder, server and account, and Copy hands
        // out an editable copy of the current settings.
        LocalPlaylistGroups.Configure(_folder, "http://127.0.0.1:5080/", "ann");
        var settings = LocalPlaylistGroups.Copy();
        settings.All = false;
        settings.Groups.Add(new PlaylistGroup { Name = "Live", Selected = true, PlaylistIds = [live] });
        // Save writes the settings to disk, and Reload reads them back into Current.
        LocalPlaylistGroups.Save(settings);

        LocalPlaylistGroups.Reload();

        // With All off, only playlists in a selected group show.
        Assert.Equal((true, false), (LocalPlaylistGroups.Current.Includes(live), LocalPlaylistGroups.Current.Includes(other)));
        // Ungrouped also lets playlists that belong to no group show.
        LocalPlaylistGroups.Current.Ungrouped = true;
        Assert.True(LocalPlaylistGroups.Current.Includes(other));
    }

    /// <summary>
    /// Three cases: a group with a blank name, a null group list, and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"Groups\":[{\"Id\":\"6f9619ff-8b86-d011-b42d-00cf4fc964ff\",\"Name\":\" \",\"PlaylistIds\":[]}]}")]
    [InlineData("{\"Groups\":null}")]
    [InlineData("not json")]
    public void DamagedGroupsFileShowsEveryPlaylistAndIsNeverOverwritten(string content)
    {
        // ForAccount gives the file that Configure reads for the same folder, server and account.
        var path = PlaylistGroupStore.ForAccount(_folder, "http://127.0.0.1:5080/", "bob").PathName;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);

        LocalPlaylistGroups.Configure(_folder, "http://127.0.0.1:5080/", "bob");

        Assert.NotNull(LocalPlaylistGroups.LoadError);
        // A damaged file falls back to showing every playlist, and the error is kept in LoadError.
        Assert.True(LocalPlaylistGroups.Current.Includes(Guid.NewGuid()));
        // Saving is refused with an IOException while the file is damaged, so the file keeps its
        // content.
        Assert.Throws<IOException>(() => LocalPlaylistGroups.Save(new PlaylistGroupSettings()));
        Assert.Equal(content, File.ReadAllText(path));
    }
}
