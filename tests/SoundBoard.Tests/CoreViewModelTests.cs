/*
 * Drives MainWindowViewModel through its commands, key handling and public setters. It then checks
 * both its observable state and what reached the fake media service or the playlists file on disk.
 * Media events such as PositionChanged and MediaEnded are raised on the fake by name, after
 * Returns has been primed with what the view model will ask for: the current media and its
 * duration. Fake<T> is a DispatchProxy: every interface call lands in Invoke, which records it
 * under the method name and answers it. Saved playlists are checked by loading them again through
 * a new PlaylistsService on the same folder.
 */
using System.Reflection;
using System.Windows.Input;
using NAudio.Wave;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

/// <summary>
/// The main view model with the real playlists, library and shortcut services on a temp folder;
/// the players (NAudio, LibVLC, a Dispatcher timer) are recording fakes.
/// </summary>
public sealed class CoreViewModelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("soundboard-vm-").FullName;
    /// <summary>
    /// One media fake is kept per test so the test can read its calls and raise its events after
    /// the view model has subscribed.
    /// </summary>
    private readonly Fake<IMediaService> _media = Fake<IMediaService>.Create();

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each view model gets real file services on the test folder, so saves and library copies land
    /// on disk. It also gets fresh fakes for audio and toasts, which nothing here inspects.
    /// </summary>
    private MainWindowViewModel CreateViewModel(params Playlist[] playlists) => new(playlists.ToList(), new AppSettings(),
        new PlaylistsService(_folder), _media.Service, Fake<IAudioService>.Create().Service, new MediaLibraryService(_folder),
        new KeyboardShortcutService(), Fake<IToastService>.Create().Service);

    /// <summary>
    /// Creates a file in the test folder whose content is its own name, so a button can point at a
    /// file that exists.
    /// </summary>
    private string NewFile(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void ShortcutPlaysAButtonWhosePositionAndSeekFollowItsSegmentAndSpaceStopsAndADmxOnlyButtonPausesAndResumes()
    {
        var button = new MediaButton { Label = "Song", FilePath = NewFile("song.mp3"), StartTime = 10, KeyboardShortcut = "F1" };
        var lights = new MediaButton { Label = "Lights", DmxTimelineId = Guid.NewGuid(), KeyboardShortcut = "F2" };
        var playlist = new Playlist { Name = "Show", Buttons = [button, lights] };
        var vm = CreateViewModel(playlist);

        Assert.True(vm.HandleKeyDown(Key.F1, ModifierKeys.None));
        // The shortcut went through the view model's key handling to PlayAsync, with the button
        // itself as the first argument.
        Assert.Equal([button], _media.Calls("PlayAsync").Select(args => args[0]));
        var item = Assert.Single(vm.ActiveMediaItems);
        Assert.True(button.IsPlaying && button.HasBeenPlayed);

        _media.Returns["get_CurrentMedia"] = button;
        _media.Returns["GetDuration"] = TimeSpan.FromSeconds(60);
        // Positions from the media service are file positions. With StartTime 10 and a 60 s file,
        // 35 s is 25 s into a 50 s segment, which both the item and the time display show.
        _media.Raise("PositionChanged", 35.0);
        Assert.Equal((25d, 50d, "0:25 / 0:50"), (item.PositionSeconds, item.DurationSeconds, vm.TimeDisplay));

        item.PositionSeconds = 70;
        // Seeking to 70 s into a 50 s segment that starts at 10 s reaches the media service as 60
        // s, the end of the file.
        vm.SeekActiveMediaCommand.Execute(item);
        Assert.Equal(TimeSpan.FromSeconds(60), _media.Calls("Seek").Single()[0]);

        // Space stops everything: the active list empties, and the button's execution records why
        // it ended.
        Assert.True(vm.HandleKeyDown(Key.Space, ModifierKeys.None));
        Assert.Empty(vm.ActiveMediaItems);
        Assert.False(button.IsPlaying);
        Assert.Equal("explicit_stop", button.Execution?.TerminalStatus);

        // A button with a DMX timeline and no file still becomes an active item.
        Assert.True(vm.HandleKeyDown(Key.F2, ModifierKeys.None));
        var lit = Assert.Single(vm.ActiveMediaItems);
        vm.PauseActiveMediaCommand.Execute(lit);
        Assert.True(lights.IsPaused);
        // Pause on the same item toggles, so a second call resumes.
        vm.PauseActiveMediaCommand.Execute(lit);
        Assert.False(lights.IsPaused);
    }

    [Fact]
    public void AtTheEndThePlaylistAdvancesToItsNextButtonAndStopsAfterTheLast()
    {
        var first = new MediaButton { Label = "One", FilePath = NewFile("one.mp3") };
        var second = new MediaButton { Label = "Two", FilePath = NewFile("two.mp3") };
        var vm = CreateViewModel(new Playlist { Name = "Show", IsAutoAdvanceEnabled = true, Buttons = [first, second] });

        // Priming CurrentMedia before each MediaEnded tells the view model which button has just
        // ended.
        _media.Returns["get_CurrentMedia"] = first;
        _media.Raise("MediaEnded");
        _media.Returns["get_CurrentMedia"] = second;
        _media.Raise("MediaEnded");

        // Only the second button is played. The first was never started through PlayAsync, and
        // after the last button nothing follows.
        Assert.Equal([second], _media.Calls("PlayAsync").Select(args => args[0]));
        Assert.Empty(vm.ActiveMediaItems);
    }

    [Fact]
    public void SearchMatchesLabelNotesAndTagsAndTagFiltersNarrowInOneOrAllPlaylists()
    {
        var intro = new MediaButton { Label = "Intro", FilePath = "a.mp3", Tags = ["Opening"] };
        var outro = new MediaButton { Label = "Outro", FilePath = "b.mp3", Notes = "the end", Tags = ["Closing"] };
        var interlude = new MediaButton { Label = "Interlude", FilePath = "c.mp3", Tags = ["opening"] };
        var vm = CreateViewModel(new Playlist { Name = "Show", Buttons = [intro, outro] }, new Playlist { Name = "Other", Buttons = [interlude] });

        // Search ignores case and covers notes, so "END" finds only the outro's "the end".
        vm.SearchQuery = "END";
        Assert.Equal([outro], vm.FilteredButtons);
        vm.SearchQuery = "";
        // The tag filter ignores case: "opening" matches "Opening", but without global search only
        // in the selected playlist.
        vm.SetTagFilter("opening", true);
        Assert.Equal([intro], vm.FilteredButtons);
        vm.IsGlobalSearch = true;
        // Global search adds the other playlist's "opening" button.
        Assert.Equal([intro, interlude], vm.FilteredButtons);
        // Unsetting the tag with different casing still removes the filter, so every button shows.
        vm.SetTagFilter("Opening", false);
        Assert.Equal([intro, outro, interlude], vm.FilteredButtons);

        // A new search tab is opened, and the query typed next belongs to it; selecting the first
        // tab brings back that tab's empty query.
        vm.NewSearchCommand.Execute(null);
        vm.SearchQuery = "outro";
        vm.SelectSearchCommand.Execute(vm.SearchTabs[0]);
        Assert.Equal([intro, outro, interlude], vm.FilteredButtons);
        // Closing the first tab leaves the "outro" tab's query in force.
        vm.CloseSearchCommand.Execute(vm.SearchTabs[0]);
        Assert.Equal([outro], vm.FilteredButtons);
        // Opening a search result selects the playlist that holds it.
        vm.OpenSearchPlaylistCommand.Execute(interlude);
        Assert.Equal("Other", vm.SelectedPlaylist?.Name);
    }

    [Fact]
    public void MediaFilesBecomeButtonsOfTheirTypeAndLengthCopiedIntoTheLibraryAndSaved()
    {
        var playlist = new Playlist { Name = "Show" };
        var vm = CreateViewModel(playlist);

        var song = Path.Combine(_folder, "song.WAV");
        // 16000 zero bytes of 8 kHz, 8-bit mono audio at 8000 bytes a second give 2 s; the other
        // files hold only their names and report 0.
        using (var writer = new WaveFileWriter(song, new WaveFormat(8000, 8, 1))) writer.Write(new byte[16000], 0, 16000);

        // The text files become video and image buttons, so the type follows the extension, and
        // "song.WAV" shows that the case of the extension does not matter.
        vm.AddMediaFiles(playlist, [song, NewFile("clip.mp4"), NewFile("logo.png")]);

        // Each file lands in the library's Audio, Video or Image folder, and its label is the file
        // name without extension.
        Assert.Equal([("song", MediaType.Audio, "Audio", 2d), ("clip", MediaType.Video, "Video", 0d), ("logo", MediaType.Image, "Image", 0d)],
            playlist.Buttons.Select(b => (b.Label, b.MediaType, Path.GetFileName(Path.GetDirectoryName(b.FilePath)), b.FileDurationSeconds)));
        Assert.All(playlist.Buttons, b => Assert.True(File.Exists(b.FilePath)));
        Assert.Equal(playlist.Buttons, vm.FilteredButtons);
        // Adding files saves at once: a new service reads back the same button order.
        Assert.Equal(playlist.ButtonIds, new PlaylistsService(_folder).Load()[0].ButtonIds);
    }

    [Fact]
    public void DeletingAButtonKeepsAMediaFileAnotherButtonUsesAndSavesThePlaylists()
    {
        var library = new MediaLibraryService(_folder);
        // Both media files are copied into the library on the test folder, the same folder the
        // view model's library service uses.
        var shared = library.AddFile(NewFile("shared.mp3"));
        var cover = library.AddFile(NewFile("cover.png"));
        var first = new MediaButton { Label = "First", FilePath = shared, CoverImagePath = cover };
        var second = new MediaButton { Label = "Second", FilePath = shared };
        var vm = CreateViewModel(new Playlist { Name = "Show", Buttons = [first] }, new Playlist { Name = "Other", Buttons = [second] });

        vm.DeleteButtonCommand.Execute(first);
        // The shared audio stays because the other playlist's button still uses it; the cover,
        // used only by the deleted button, is removed.
        Assert.True(File.Exists(shared));
        Assert.False(File.Exists(cover));
        // The deletion is saved: the first playlist is empty on disk.
        Assert.Empty(new PlaylistsService(_folder).Load()[0].Buttons);

        vm.DeleteButtonCommand.Execute(second);
        // Once its last user is gone, the shared file is deleted too.
        Assert.False(File.Exists(shared));
    }

    [Fact]
    public void DuplicatingAPlaylistCopiesItsButtonsUnderNewIdsRightAfterIt()
    {
        var source = new Playlist { Name = "Show", Buttons = [new MediaButton { Label = "Song", FilePath = "a.mp3", Tags = ["x"] }] };
        var vm = CreateViewModel(source, new Playlist { Name = "Other" });

        vm.DuplicatePlaylistCommand.Execute(source);

        // The copy is inserted right after its source, ahead of "Other", and becomes the selected
        // playlist.
        var copy = vm.Playlists[1];
        Assert.Same(copy, vm.SelectedPlaylist);
        Assert.NotEqual(source.Id, copy.Id);
        var button = Assert.Single(copy.Buttons);
        Assert.Equal(("Song", "a.mp3", true), (button.Label, button.FilePath, button.Id != source.Buttons[0].Id));
        // The copy gets its own tag list, so editing its tags leaves the source's tags alone.
        Assert.NotSame(source.Buttons[0].Tags, button.Tags);
        // Duplication saves at once, giving three playlists on disk.
        Assert.Equal(3, new PlaylistsService(_folder).Load().Count);
    }
}

/// <summary>Records calls to an interface, answers from <see cref="Returns"/> or with defaults, and raises its events.</summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Every call other than an event subscription, in order, with its method name and arguments.
    /// </summary>
    private readonly List<(string Name, object?[] Args)> _calls = [];
    /// <summary>
    /// Subscribed handlers per event name; several subscriptions to one event are combined into one
    /// delegate.
    /// </summary>
    private readonly Dictionary<string, Delegate?> _events = [];
    /// <summary>
    /// Answers are keyed by the runtime method name, so a property getter is keyed "get_" plus the
    /// property name.
    /// </summary>
    public Dictionary<string, object?> Returns { get; } = [];
    public T Service => (T)(object)this;

    /// <summary>
    /// DispatchProxy.Create builds a class that implements T and derives from Fake&lt;T&gt;; the
    /// casts through object let the compiler accept that relation.
    /// </summary>
    public static Fake<T> Create() => (Fake<T>)(object)Create<T, Fake<T>>();

    public IEnumerable<object?[]> Calls(string name) => _calls.Where(call => call.Name == name).Select(call => call.Args);

    /// <summary>
    /// Invokes every handler subscribed to the named event with the given arguments; with none
    /// subscribed it does nothing.
    /// </summary>
    public void Raise(string name, params object?[] args) => _events.GetValueOrDefault(name)?.DynamicInvoke(args);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Event subscriptions arrive as add_ accessor calls, and the part after the four-character
        // prefix is the event name.
        if (method!.Name.StartsWith("add_"))
        {
            _events[method.Name[4..]] = Delegate.Combine(_events.GetValueOrDefault(method.Name[4..]), (Delegate)args![0]!);
            return null;
        }
        _calls.Add((method.Name, args ?? []));
        // A primed answer takes precedence over the defaults below and is returned on every call
        // to that member.
        if (Returns.TryGetValue(method.Name, out var value)) return value;
        var type = method.ReturnType;
        // Unprimed calls get a completed Task, the default value for value types (zero, false,
        // TimeSpan.Zero), and null for anything else, void included.
        return type == typeof(Task) ? Task.CompletedTask : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
