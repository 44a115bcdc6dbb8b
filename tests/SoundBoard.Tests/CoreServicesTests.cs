/*
 * Exercises the file-backed services directly against a temporary folder that xUnit creates anew
 * for every test and deletes, with its contents, on dispose. The tests cover four areas. Settings
 * and playlists are written by one service instance and read back by a new one. A damaged
 * playlists file must survive a failed load. The media library has its own copy, rename and
 * orphan-cleanup rules. Keyboard shortcut text is matched against key presses.
 */
using System.Windows.Input;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.Tests;

public sealed class CoreServicesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("soundboard-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        // A fresh folder has no settings file, so Load falls back to defaults, and the language
        // default is "auto".
        Assert.Equal("auto", new SettingsService(_folder).Load().Language);
        new SettingsService(_folder).Save(new AppSettings { Language = "it", AuthUserId = "u1", WindowWidth = 900 });

        var loaded = new SettingsService(_folder).Load();

        // WindowLeft was never set and comes back as NaN, so an unset window position survives the
        // round trip as NaN rather than 0.
        Assert.Equal(("it", "u1", 900d, double.NaN), (loaded.Language, loaded.AuthUserId, loaded.WindowWidth, loaded.WindowLeft));
    }

    [Fact]
    public async Task PlaylistsAreSavedAndLoadedAtStartWithMissingFilesFlagged()
    {
        var present = Path.Combine(_folder, "present.mp3");
        File.WriteAllText(present, "audio");
        var playlist = new Playlist { Name = "Show", CrossfadeDuration = 2, PlaybackMode = PlaybackMode.Shuffle };
        playlist.Buttons.Add(new MediaButton { Label = "Intro", FilePath = present, Tags = ["opening"] });
        // This file is never created, so after loading only this button should carry the
        // missing-file flag.
        playlist.Buttons.Add(new MediaButton { Label = "Gone", FilePath = Path.Combine(_folder, "gone.mp3"), MediaType = MediaType.Video });
        new PlaylistsService(_folder).Save([playlist]);

        var loaded = Assert.Single(await StartupPlaylistLoader.LoadAsync(new PlaylistsService(_folder)));

        Assert.Equal((playlist.Id, "Show", 2d, PlaybackMode.Shuffle), (loaded.Id, loaded.Name, loaded.CrossfadeDuration, loaded.PlaybackMode));
        Assert.Equal(["Intro", "Gone"], loaded.Buttons.Select(b => b.Label));
        Assert.Equal([false, true], loaded.Buttons.Select(b => b.HasMissingFile));
        Assert.Equal(["opening"], loaded.Buttons[0].Tags);
        Assert.Equal(MediaType.Video, loaded.Buttons[1].MediaType);
        // ButtonIds must list the buttons' ids in their saved order, although the test never set
        // ButtonIds itself.
        Assert.Equal(playlist.Buttons.Select(b => b.Id), loaded.ButtonIds);
    }

    /// <summary>
    /// Two cases: a JSON array cut off part-way, and a literal null, which parses but holds no
    /// list. Both must make Load throw.
    /// </summary>
    [Theory]
    [InlineData("[{\"Name\": \"Show\", \"Buttons\": [")]
    [InlineData("null")]
    public void DamagedPlaylistsFileFailsToLoadAndIsKept(string content)
    {
        var service = new PlaylistsService(_folder);
        File.WriteAllText(service.PlaylistsFilePath, content);

        Assert.ThrowsAny<Exception>(() => service.Load());
        // The file must be unchanged after the failed load, so a damaged file is never replaced by
        // an empty list.
        Assert.Equal(content, File.ReadAllText(service.PlaylistsFilePath));
    }

    [Fact]
    public void MediaLibraryCopiesFilesInAndCleansUpOnlyFilesNoButtonUses()
    {
        var library = new MediaLibraryService(_folder);
        var source = Path.Combine(Directory.CreateTempSubdirectory("soundboard-source-").FullName, "song.mp3");
        File.WriteAllText(source, "first");
        // AddFile copies into the library and returns the library path; the next call, with the
        // same name and content, is expected to reuse that copy.
        var shared = library.AddFile(source);
        var again = library.AddFile(source);
        File.WriteAllText(source, "other");
        // Same name but different content: the copy gets " (2)" before the extension instead of
        // overwriting.
        var renamed = library.AddFile(source);
        var png = Path.ChangeExtension(source, ".PNG");
        File.WriteAllText(png, "image");
        // A .PNG goes to the image folder and keeps its upper-case extension.
        var image = library.AddFile(png);
        // Deleting the source folder shows that the returned paths point at the library copies,
        // not at the originals.
        Directory.Delete(Path.GetDirectoryName(source)!, true);

        Assert.Equal(Path.Combine(library.GetAudioFolder(), "song.mp3"), shared);
        Assert.Equal(shared, again);
        Assert.Equal(Path.Combine(library.GetAudioFolder(), "song (2).mp3"), renamed);
        Assert.Equal(Path.Combine(library.GetImageFolder(), "song.PNG"), image);

        var kept = new Playlist();
        kept.Buttons.Add(new MediaButton { FilePath = shared, CoverImagePath = image });
        var deleted = new Playlist();
        deleted.Buttons.Add(new MediaButton { FilePath = shared });
        deleted.Buttons.Add(new MediaButton { FilePath = renamed });
        // Only the playlists passed in count as users. The "deleted" playlist is left out, so
        // "renamed" is orphaned even though a button there points at it, while "shared" and the
        // cover are in use.
        Assert.Equal([renamed], library.GetOrphanedFiles([kept]));

        library.CleanupOrphanedFiles([kept]);
        library.DeleteFile(Path.Combine(_folder, "settings.json"));

        // After cleanup the orphan is gone and the used audio and image remain.
        Assert.Equal((true, false, true), (library.FileExists(shared), library.FileExists(renamed), library.FileExists(image)));
    }

    [Fact]
    public void KeyboardShortcutsTriggerTheirButtonsUnlessTheSearchBoxHasFocus()
    {
        var service = new KeyboardShortcutService();
        // "not a key" cannot be parsed into a shortcut; it belongs to the fourth button, which
        // must never fire.
        var buttons = new[] { "Ctrl+Shift+A", "F2", "Alt+1", "not a key" }.Select(s => new MediaButton { KeyboardShortcut = s }).ToList();
        var triggered = new List<MediaButton>();
        service.OnButtonTriggered += triggered.Add;
        service.RegisterAll(buttons);

        Assert.True(service.HandleKeyDown(Key.A, ModifierKeys.Control | ModifierKeys.Shift));
        Assert.True(service.HandleKeyDown(Key.F2, ModifierKeys.None));
        // The shortcut text "1" maps to Key.D1, the digit-row key.
        Assert.True(service.HandleKeyDown(Key.D1, ModifierKeys.Alt));
        // Only the exact modifier combination matches, so A without Ctrl+Shift is not handled.
        Assert.False(service.HandleKeyDown(Key.A, ModifierKeys.None));
        service.SetSearchBoxFocused(true);
        // With the search box focused, even a bound key is left unhandled.
        Assert.False(service.HandleKeyDown(Key.F2, ModifierKeys.None));
        // Each handled key raised OnButtonTriggered once, in press order.
        Assert.Equal(buttons.Take(3), triggered);
    }
}
