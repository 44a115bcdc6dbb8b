/*
 * Runs the cloud sync service against an in-process cloud server on a free port, with users
 * created through its admin endpoint. Machine stands for one computer: it owns a temp library
 * folder and acts as its own session store. It applies each downloaded library the way the program
 * does, then reloads its playlists from disk. The tests cover backup and restore, revision
 * restores, conflict choices, journaled deletions, shared playlists and DMX timelines, and the
 * paid-only rule. CloudSyncRuleTests checks merge rules, the deletion journal and the conflict
 * session directly, with no server.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Auth;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.Auth;
using SoundBoard.Stubs.CloudServer;

namespace SoundBoard.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own server and data.
/// </summary>
public sealed class CloudSyncTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private string _url = "";

    /// <summary>
    /// Port 0 lets the OS choose the port, so the real address is read from Urls after start.
    /// </summary>
    public async Task InitializeAsync()
    {
        _server = CloudServerApp.Create("http://127.0.0.1:0");
        await _server.StartAsync();
        _url = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Creates or replaces a user with PUT; paid becomes canSync, which decides whether the user
    /// may sync, as AnUnpaidAccountMayNotSync shows.
    /// </summary>
    private async Task<Guid> UserAsync(string email, bool paid = true)
    {
        var id = Guid.NewGuid();
        using var http = new HttpClient();
        (await http.PutAsJsonAsync($"{_url}/admin/users/{id}", new { email, canSync = paid })).EnsureSuccessStatusCode();
        return id;
    }

    [Fact]
    public async Task BackupThenRestoreIntoAnEmptyLibrary()
    {
        var user = await UserAsync("ann@test");
        // Two machines with the same user stand for two computers on one account.
        var first = new Machine(_url, user);
        first.Add("Live", "Kick");
        var video = Path.Combine(first.Root, "Show.mp4");
        File.WriteAllText(video, "Show");
        first.Timeline("Show", video);
        // The upload carries the audio file and the reference video, which gives revision 1 with
        // two files.
        var backup = await first.Service.UploadLibraryAsync(first.Playlists);

        var second = new Machine(_url, user);
        // The restored library is handed to ApplyAsync, and the second callback is a no-op here.
        await second.Service.RestoreExactAsync(second.ApplyAsync, () => Task.CompletedTask);

        Assert.Equal((1, 2), (backup.Revision, backup.FileCount));
        var button = Assert.Single(Assert.Single(second.Playlists).Buttons);
        Assert.Equal(("Kick", "Kick"), (button.Label, File.ReadAllText(button.FilePath)));
        // Restored media lands under the new machine's own Audio folder, not at the first
        // machine's paths.
        Assert.StartsWith(Path.Combine(second.Root, "Audio"), button.FilePath);
        Assert.Equal("Show", File.ReadAllText(Assert.Single(second.Timelines).Timeline.ReferenceVideoPath!));
    }

    [Fact]
    public async Task RestoringARevisionNeedsTheCurrentSnapshot()
    {
        var machine = new Machine(_url, await UserAsync("ann@test"));
        machine.Add("Live", "Kick");
        await machine.Service.UploadLibraryAsync(machine.Playlists);
        machine.Playlists[0].Name = "Renamed";
        await machine.Service.UploadLibraryAsync(machine.Playlists);
        // The list is newest first: index 0 is the current revision 2 and index 1 is the first
        // upload.
        var revisions = await machine.Service.ListRevisionsAsync();

        // Naming the older revision as the expected snapshot fails with SYNC-410-409, because the
        // server's current snapshot is newer.
        var stale = await Assert.ThrowsAsync<CloudSyncFailure>(() => machine.Service.RestoreExactAsync(machine.ApplyAsync, () => Task.CompletedTask,
            revisionId: revisions[1].Id, expectedSnapshotId: revisions[1].Id));
        // Restoring revision 1 against the right snapshot makes a new revision 3 rather than
        // rewinding, and brings back the name Live.
        var restored = await machine.Service.RestoreExactAsync(machine.ApplyAsync, () => Task.CompletedTask,
            revisionId: revisions[1].Id, expectedSnapshotId: revisions[0].Id);

        Assert.Equal(("SYNC-410-409", 2, true), (stale.Code, revisions[0].Revision, revisions[0].IsCurrent));
        Assert.Equal((3, "Live"), (restored.Revision, Assert.Single(machine.Playlists).Name));
    }

    [Theory]
    [InlineData(CloudSyncChoice.Local, "Two")]
    [InlineData(CloudSyncChoice.Remote, "One")]
    public async Task SyncSettlesAConflictWithTheChosenSide(CloudSyncChoice choice, string expected)
    {
        var user = await UserAsync("ann@test");
        var one = new Machine(_url, user);
        one.Add("Live", "Kick");
        await one.SyncAsync();
        var two = new Machine(_url, user);
        // Both machines start from the same synced baseline, so the later edits are concurrent
        // changes to one button.
        await two.SyncAsync();

        one.Playlists[0].Buttons[0].Label = "One";
        two.Playlists[0].Buttons[0].Label = "Two";
        // One syncs first and its label reaches the server. Two then finds both sides changed and
        // its callback answers with choice, and one syncs again to pick up the outcome.
        await one.SyncAsync();
        await two.SyncAsync(choice);
        await one.SyncAsync();

        // Only one conflict was raised, and it was for the button.
        Assert.Equal(CloudSyncEntityKind.Button, Assert.Single(two.Conflicts).Key.Kind);
        Assert.Equal((expected, expected), (one.Playlists[0].Buttons[0].Label, two.Playlists[0].Buttons[0].Label));
    }

    [Fact]
    public async Task AJournaledDeletionRemovesTheCloudCopy()
    {
        var user = await UserAsync("ann@test");
        var one = new Machine(_url, user);
        one.Add("Live", "Kick");
        one.Add("Intro", "Snare");
        await one.SyncAsync();
        var two = new Machine(_url, user);
        await two.SyncAsync();

        var removed = one.Playlists[0].Buttons[0];
        // Recording the key before removing the button marks the loss as deliberate, so the merge
        // deletes the cloud copy instead of asking.
        CloudDeletionJournal.ForAccount(one.Root, _url, user.ToString()).Record([new CloudSyncEntityKey(CloudSyncEntityKind.Button, removed.Id)]);
        one.Playlists[0].Buttons.Remove(removed);
        await one.SyncAsync();
        await two.SyncAsync();

        Assert.Empty(two.Conflicts);
        // Kick is gone from Live, which leaves one empty playlist and Intro with one button.
        Assert.Equal(new[] { 0, 1 }, two.Playlists.Select(p => p.Buttons.Count).Order());
        // The successful sync acknowledged the journal, which is now empty.
        Assert.Empty(CloudDeletionJournal.ForAccount(one.Root, _url, user.ToString()).Read());
    }

    [Fact]
    public async Task ASharedPlaylistTravelsBetweenOwnerAndRecipient()
    {
        var owner = new Machine(_url, await UserAsync("ann@test"));
        var recipient = new Machine(_url, await UserAsync("bob@test"));
        owner.Add("Live", "Kick");
        var video = Path.Combine(owner.Root, "Show.mp4");
        File.WriteAllText(video, "Show");
        // Linking the button to a timeline that has a video makes the share carry both.
        owner.Playlists[0].Buttons[0].DmxTimelineId = owner.Timeline("Show", video);
        await owner.SyncAsync();

        Assert.True(await owner.Service.SharingRecipientExistsAsync("bob@test"));
        // The first permission flag shows up as CanEditPlaylist on the recipient's copy.
        await owner.Service.SaveShareAsync(owner.Playlists[0].Id, "bob@test", new PlaylistSharePermissions(true, false));
        var invite = Assert.Single(await recipient.Service.ListSharesAsync());
        // Accepting goes through ChangeShareAsync, and the sync after it brings the playlist and
        // its timeline to the recipient.
        await recipient.Service.ChangeShareAsync(invite.Id, "accept");
        await recipient.SyncAsync();
        var shared = Assert.Single(recipient.Playlists);
        Assert.Equal("Show", File.ReadAllText(Assert.Single(recipient.Timelines).Timeline.ReferenceVideoPath!));
        // The edit travels back when the recipient syncs and then the owner syncs.
        shared.Buttons[0].Label = "Bob's kick";
        await recipient.SyncAsync();
        await owner.SyncAsync();
        // After the revoke, the recipient's next sync removes both the playlist and the shared
        // timeline.
        await owner.Service.ChangeShareAsync(invite.Id, "revoke");
        await recipient.SyncAsync();

        // invite was read before it was accepted, so its status is still pending.
        Assert.Equal(("pending", invite.Id, true), (invite.Status, shared.Sharing!.PlaylistId, shared.Sharing.CanEditPlaylist));
        Assert.Equal("Kick", File.ReadAllText(shared.Buttons[0].FilePath));
        Assert.Equal("Bob's kick", owner.Playlists[0].Buttons[0].Label);
        Assert.Empty(recipient.Playlists);
        Assert.Empty(recipient.Timelines);
    }

    [Theory]
    [InlineData("revoke")]
    [InlineData("leave")]
    public async Task AnEndedDmxShareLeavesTheRecipient(string action)
    {
        var owner = new Machine(_url, await UserAsync("ann@test"));
        var recipient = new Machine(_url, await UserAsync("bob@test"));
        // A timeline with no video, shared on its own rather than through a playlist.
        var id = owner.Timeline("Show");
        await owner.SyncAsync();

        await owner.Service.SaveDmxShareAsync("timeline", id, "bob@test", false);
        var invite = Assert.Single(await recipient.Service.ListDmxInvitationsAsync());
        await recipient.Service.ChangeDmxShareAsync(invite, "accept");
        await recipient.SyncAsync();
        var received = Assert.Single(recipient.Timelines).Id;
        // The recipient leaves and the owner revokes; either one ends the share.
        await (action == "leave" ? recipient : owner).Service.ChangeDmxShareAsync(invite, action);
        await recipient.SyncAsync();

        // The recipient received the timeline under the owner's id.
        Assert.Equal(id, received);
        Assert.Empty(recipient.Timelines);
    }

    [Fact]
    public async Task AnUnpaidAccountMayNotSync()
    {
        var machine = new Machine(_url, await UserAsync("cid@test", paid: false));

        // The status is read first to get the server's refusal message, and SyncAsync must throw
        // with the same text.
        var status = await machine.Service.GetStatusAsync();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => machine.SyncAsync());

        Assert.False(status.CanSync);
        Assert.Equal(status.Message, refused.Message);
    }

    /// <summary>One signed-in user's library on one computer, applied the way the program applies a sync.</summary>
    private sealed class Machine(string url, Guid user) : IAuthSessionStore
    {
        /// <summary>
        /// Each machine gets its own temp folder, which is also its MachineId, so two machines for
        /// one user count as different computers.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
        public List<Playlist> Playlists { get; private set; } = [];
        public List<CloudSyncConflict> Conflicts { get; } = [];
        /// <summary>
        /// Built on first use with this machine as the session store, so the access token comes
        /// from Load and is the user id.
        /// </summary>
        public CloudSyncService Service => field ??= new CloudSyncService(new AppSettings { AuthApiBaseUrl = url, AuthUserId = user.ToString() }, this, new MediaLibraryService(Root));
        private PlaylistsService PlaylistStore => field ??= new PlaylistsService(Root);

        public void Add(string playlist, string label)
        {
            var file = Path.Combine(Root, label + ".mp3");
            File.WriteAllText(file, label);
            var button = new MediaButton { Label = label, FilePath = file, MediaType = MediaType.Audio };
            // ButtonIds lists the button as well as Buttons holding it.
            Playlists.Add(new Playlist { Name = playlist, Buttons = [button], ButtonIds = [button.Id] });
        }

        /// <summary>
        /// Read from disk on every access, so it shows whatever the last apply wrote.
        /// </summary>
        public List<DmxLibraryEntry> Timelines => new DmxLibraryService(Root).Capture().Timelines;

        public Guid Timeline(string name, string? video = null) => new DmxLibraryService(Root).Save(null, name, [], referenceVideoPath: video);

        /// <summary>
        /// Every conflict is recorded and answered with choice; the default Cancel suits tests that
        /// expect no conflict.
        /// </summary>
        public Task<CloudBackupResult> SyncAsync(CloudSyncChoice choice = CloudSyncChoice.Cancel) => Service.SyncAsync(Playlists, conflict =>
        {
            Conflicts.Add(conflict);
            return Task.FromResult(choice);
        }, () => Task.CompletedTask, ApplyAsync, null, default);

        /// <summary>
        /// Writes the library into the playlists file and the root folder, then reloads Playlists
        /// from that file.
        /// </summary>
        public Task ApplyAsync(CloudSyncLibrary library)
        {
            CloudSyncLocalCommit.Apply(PlaylistStore.PlaylistsFilePath, Root, library);
            Playlists = PlaylistStore.Load();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The root path serves as the machine id, and Save and Clear throw so that any change to
        /// the session by the service fails the test.
        /// </summary>
        public string MachineId => Root;
        public AuthSessionData? Load() => new() { AccessToken = user.ToString() };
        public void Save(AuthSessionData session) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
    }
}

/// <summary>
/// Merge and bookkeeping rules, checked without a server.
/// </summary>
public class CloudSyncRuleTests
{
    /// <summary>
    /// Every entity shares one fixed key so that base, local and remote versions collide. V marks
    /// the version, and LastModifiedUtc is set only when given.
    /// </summary>
    private static CloudSyncEntity Entity(int value, CloudSyncEntityKind kind = CloudSyncEntityKind.Button, string? modified = null)
        => new(new CloudSyncEntityKey(kind, Guid.Parse("00000000-0000-0000-0000-000000000001")),
            JsonSerializer.SerializeToElement(new { V = value, LastModifiedUtc = modified }));

    [Theory]
    [InlineData(1, 2, 1, 2)]
    [InlineData(1, 1, 3, 3)]
    [InlineData(1, 2, 3, null)]
    public void MergeTakesTheOnlyChangedSideAndAsksWhenBothChanged(int baseline, int local, int remote, int? merged)
    {
        // Traced rows: base 1, local 2, remote 1 keeps 2, and base 1, local 1, remote 3 keeps 3.
        // Base 1, local 2, remote 3 changed on both sides, so no entity comes out and one conflict
        // is raised.
        var result = CloudSyncMerge.Merge([Entity(baseline)], [Entity(local)], [Entity(remote)]);

        Assert.Equal(merged, result.Entities.SingleOrDefault()?.Payload.GetProperty("V").GetInt32());
        Assert.Equal(merged is null, result.Conflicts.Count == 1);
    }

    [Fact]
    public void TheNewerFixtureProfileWinsWithoutAsking()
    {
        // Fixture profiles are settled by LastModifiedUtc: local is dated a day after remote, so
        // local value 2 wins with no conflict, although both sides changed.
        var result = CloudSyncMerge.Merge([Entity(1, CloudSyncEntityKind.FixtureProfile)],
            [Entity(2, CloudSyncEntityKind.FixtureProfile, "2030-01-02T00:00:00Z")], [Entity(3, CloudSyncEntityKind.FixtureProfile, "2030-01-01T00:00:00Z")]);

        Assert.Equal((2, 0), (Assert.Single(result.Entities).Payload.GetProperty("V").GetInt32(), result.Conflicts.Count));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ALocalLossIsADeletionOnlyWhenJournaled(bool journaled)
    {
        var gone = Entity(1);
        // Local lacks an entity that base and remote still have. Only a journal entry makes that a
        // deletion; otherwise a conflict asks to confirm it.
        var result = CloudSyncMerge.MergePersonal([gone], [], [gone], false, journaled ? new HashSet<CloudSyncEntityKey> { gone.Key } : null);

        Assert.Equal(journaled, result.Deleted.Contains(gone.Key));
        Assert.Equal(!journaled, result.Conflicts.SingleOrDefault()?.ConfirmLocalDeletion == true);
    }

    [Fact]
    public void TheJournalKeepsADeletionRecordedAgainAfterTheSyncReadIt()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var key = new CloudSyncEntityKey(CloudSyncEntityKind.Playlist, Guid.NewGuid());
        // No journal exists until a library has been activated for an account.
        Assert.Null(CloudDeletionJournal.ForActiveLibrary(root));
        // The URL here ends with a slash and the one given to ForAccount below does not, yet both
        // must name the same journal.
        AccountLibraryStore.Activate(root, "http://127.0.0.1:1/", "user");
        var journal = CloudDeletionJournal.ForActiveLibrary(root)!;

        // The same key recorded again after the read must survive acknowledging that read, so a
        // deletion made during a sync is not lost.
        journal.Record([key]);
        var read = journal.Read();
        journal.Record([key]);
        journal.Acknowledge(read);

        Assert.Equal(key, Assert.Single(CloudDeletionJournal.ForAccount(root, "http://127.0.0.1:1", "user").Read()).Key);
    }

    [Theory]
    [InlineData(CloudSyncChoice.KeepBoth, false, false, true)]
    [InlineData(CloudSyncChoice.Local, true, false, false)]
    [InlineData(CloudSyncChoice.Remote, false, true, false)]
    public void OnlyFittingChoicesApplyToAll(CloudSyncChoice choice, bool remoteOnly, bool adoption, bool applies)
    {
        // KeepBoth on a plain conflict is remembered for the rest. Local on a remote-only conflict
        // and Remote on an adoption of a shared copy are not.
        var conflict = new CloudSyncConflict(Entity(1).Key, Entity(1), Entity(2), Entity(3))
        { RemoteOnly = remoteOnly, Adoption = adoption ? new SharedCopyAdoption("Live", "ann@test", true) : null };
        var session = new CloudSyncConflictSession();

        session.Remember(conflict, choice, applyToAll: true);

        Assert.Equal(applies, session.TryGetChoice(conflict, out var remembered) && remembered == choice);
    }
}
