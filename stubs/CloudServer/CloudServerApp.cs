// Stands in for the program's cloud sync and sharing server (the sync/* and sharing/* routes that
// CloudSyncService calls under AppSettings.AuthApiBaseUrl), which cannot be had here. It keeps
// everything in memory: files (one copy per account and SHA-256, uploaded in chunks), library
// snapshots as revisions (409 on a stale expected snapshot id) and shares of playlists, DMX
// timelines and fixture profiles. Raw JSON (snapshots, shared playlists, DMX content) is kept as
// the client wrote it. It signs nobody in: the bearer token is taken as the user id of a user
// registered through the test-only route PUT admin/users/{id}, and sync/status answers that the
// account may not sync until that route switches CanSync on.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoundBoard.Stubs.CloudServer;

public static class CloudServerApp
{
    private const string CloudPrefix = "cloud://";

    public static WebApplication Create(string url)
    {
        var app = WebApplication.CreateSlimBuilder().Build();
        app.Urls.Add(url);
        var store = new Store();

        IResult As(HttpRequest request, Func<User, IResult> handle, bool paid = false)
        {
            lock (store)
            {
                var token = request.Headers.Authorization.ToString();
                if (!token.StartsWith("Bearer ") || !Guid.TryParse(token[7..], out var id) || !store.Users.TryGetValue(id, out var user))
                    return Error(401, "Sign in first.");
                return paid && !user.CanSync ? Error(403, NotIncluded) : handle(user);
            }
        }

        app.MapPut("admin/users/{id:guid}", (Guid id, UserRequest body) =>
        {
            lock (store) store.Users[id] = new User(id, body.Email, body.CanSync, body.MaxStorageBytes ?? (body.CanSync ? 1L << 30 : 0));
            return Results.Ok();
        });

        app.MapGet("sync/status", (HttpRequest r) => As(r, user =>
        {
            var latest = store.Account(user.Id).Current;
            return Results.Json(new
            {
                canSync = user.CanSync, storageUsedBytes = store.Account(user.Id).Files.Sum(f => f.SizeBytes), maxStorageBytes = user.MaxStorageBytes,
                latestRevision = latest?.Revision, latestSnapshotCreatedAtUtc = latest?.CreatedAtUtc, message = user.CanSync ? "" : NotIncluded,
                latestDeviceName = latest?.DeviceName, supportsMergeSync = true
            });
        }));
        app.MapPut("sync/workstation", (HttpRequest r, WorkstationRequest body) => As(r, user =>
        {
            store.Workstations[body.MachineId] = body.WorkstationName;
            return Results.Json(body);
        }, true));

        app.MapPost("sync/files/check", (HttpRequest r, FileCheckRequest body) => As(r, user =>
        {
            var file = store.Account(user.Id).Files.FirstOrDefault(f => f.Sha256 == body.Sha256.ToLowerInvariant());
            return Results.Json(new { exists = file is not null, file = file?.Describe() });
        }, true));
        app.MapPost("sync/files/uploads", (HttpRequest r, UploadStartRequest body) => As(r, user =>
        {
            var account = store.Account(user.Id);
            var sha = body.Sha256.ToLowerInvariant();
            if (account.Files.FirstOrDefault(f => f.Sha256 == sha) is { } existing)
                return Results.Json(new { uploadId = "", sha256 = sha, uploadedBytes = existing.SizeBytes, sizeBytes = existing.SizeBytes, chunkSizeBytes = body.ChunkSizeBytes, status = "completed", alreadyExists = true, file = existing.Describe() });
            if (user.MaxStorageBytes > 0 && account.Files.Sum(f => f.SizeBytes) + body.SizeBytes > user.MaxStorageBytes)
                return Error(403, "The online storage limit is exceeded.");
            var upload = store.Uploads.Values.FirstOrDefault(u => u.Owner == user.Id && u.Sha256 == sha && u.Size == body.SizeBytes)
                         ?? new Upload(Guid.NewGuid().ToString("N"), user.Id, sha, body.OriginalFileName, body.ContentType, body.SizeBytes, Math.Max(1, body.ChunkSizeBytes));
            store.Uploads[upload.Id] = upload;
            return Results.Json(upload.Describe());
        }, true));
        app.MapPut("sync/files/uploads/{id}/chunks", async (HttpRequest r, string id, long offset) =>
        {
            using var chunk = new MemoryStream();
            await r.Body.CopyToAsync(chunk);
            return As(r, user =>
            {
                if (!store.Uploads.TryGetValue(id, out var upload) || upload.Owner != user.Id) return Error(404, "Unknown upload.");
                if (offset != upload.Data.Length || upload.Data.Length + chunk.Length > upload.Size) return Error(409, "Unexpected chunk offset.");
                chunk.WriteTo(upload.Data);
                return Results.Json(new { uploadId = id, uploadedBytes = upload.Data.Length, sizeBytes = upload.Size, status = "uploading" });
            }, true);
        });
        app.MapPost("sync/files/uploads/{id}/complete", (HttpRequest r, string id) => As(r, user =>
        {
            if (!store.Uploads.TryGetValue(id, out var upload) || upload.Owner != user.Id) return Error(404, "Unknown upload.");
            var data = upload.Data.ToArray();
            if (data.Length != upload.Size || Convert.ToHexStringLower(SHA256.HashData(data)) != upload.Sha256) return Error(400, "The uploaded file does not match its hash.");
            store.Uploads.Remove(id);
            var file = new StoredFile(Guid.NewGuid().ToString("N"), upload.Sha256, upload.Name, upload.ContentType, data);
            store.Account(user.Id).Files.Add(file);
            return Results.Json(new { file = file.Describe(), upload = upload.Describe() });
        }, true));
        app.MapGet("sync/files/{fileId}/content", (HttpRequest r, string fileId) => As(r, user =>
            store.Account(user.Id).Files.FirstOrDefault(f => f.Id == fileId) is { } file ? Results.Bytes(file.Data, file.ContentType) : Error(404, "Unknown file."), true));

        app.MapPost("sync/snapshots", (HttpRequest r, SnapshotSaveRequest body) => As(r, user =>
        {
            var account = store.Account(user.Id);
            if (body.ExpectedSnapshotId is { } expected && (!Guid.TryParse(expected, out var id) || id != (account.Current?.Id ?? Guid.Empty)))
                return Error(409, "The cloud library changed since it was read. Sync again.");
            if (body.FileReferences.Any(f => account.Files.All(file => file.Id != f.FileId))) return Error(400, "A file reference names no uploaded file.");
            return Results.Json(account.Save(JsonNode.Parse(body.SnapshotJson.GetRawText())!.AsObject(), body.DeviceName, body.Note, JsonSerializer.SerializeToNode(body.FileReferences)));
        }, true));
        app.MapGet("sync/snapshots", (HttpRequest r) => As(r, user =>
        {
            var account = store.Account(user.Id);
            return Results.Json(new { items = account.Snapshots.OrderByDescending(s => s.Revision).Select(s => s.Summary(s == account.Current)) });
        }, true));
        app.MapGet("sync/snapshots/latest", (HttpRequest r) => As(r, user =>
            store.Account(user.Id).Current is { } current ? Results.Json(current.Describe()) : Error(404, "No snapshot yet."), true));
        app.MapGet("sync/snapshots/{id:guid}", (HttpRequest r, Guid id) => As(r, user =>
            store.Account(user.Id).Snapshots.FirstOrDefault(s => s.Id == id) is { } snapshot ? Results.Json(snapshot.Describe()) : Error(404, "Unknown snapshot."), true));
        app.MapPost("sync/snapshots/{id:guid}/restore", (HttpRequest r, Guid id, RestoreRequest body) => As(r, user =>
        {
            var account = store.Account(user.Id);
            if (account.Snapshots.FirstOrDefault(s => s.Id == id) is not { } snapshot) return Error(404, "Unknown snapshot.");
            if (!Guid.TryParse(body.ExpectedSnapshotId, out var expected) || expected != account.Current?.Id)
                return Error(409, "The cloud library changed since it was read. Sync again.");
            return Results.Json(account.Save(snapshot.Json.DeepClone().AsObject(), body.WorkstationName, $"Restored revision {snapshot.Revision}", snapshot.FileRefs?.DeepClone()));
        }, true));

        app.MapPost("sharing/recipient/check", (HttpRequest r, RecipientRequest body) => As(r, _ => Results.Json(store.FindUser(body.Email) is not null)));
        app.MapGet("sharing/catalogue", (HttpRequest r) => As(r, user => Results.Json(store.Catalogue(user, ["playlist"]))));
        app.MapGet("sharing/dmx/catalogue", (HttpRequest r) => As(r, user => Results.Json(store.Catalogue(user, ["timeline", "profile"]))));
        app.MapGet("sharing/playlists", (HttpRequest r) => As(r, user => Results.Json(store.SharesOf(user, ["playlist"]))));
        app.MapGet("sharing/dmx/invites", (HttpRequest r) => As(r, user => Results.Json(store.SharesOf(user, ["timeline", "profile"]))));
        app.MapPost("sharing/playlists/{playlistId:guid}/invites", (HttpRequest r, Guid playlistId, InviteRequest body) => As(r, user =>
            body.Permissions.CanEditTimelines && !body.Permissions.CanEditPlaylist ? Error(400, "Editing timelines needs playlist editing.")
                : store.Invite(user, "playlist", playlistId, body.Email, body.Permissions.CanEditPlaylist, body.Permissions.CanEditTimelines), true));
        app.MapPost("sharing/dmx/{kind}/{id:guid}/invites", (HttpRequest r, string kind, Guid id, DmxShareRequest body) => As(r, user =>
            kind is "timeline" or "profile" ? store.Invite(user, kind, id, body.Email, body.CanEdit, false) : Error(400, "Unknown resource kind."), true));
        app.MapPut("sharing/invites/{id:guid}/permissions", (HttpRequest r, Guid id, Permissions body) => As(r, user =>
            store.Change(user, id, "permissions", body.CanEditPlaylist, body.CanEditTimelines)));
        app.MapPut("sharing/dmx/invites/{id:guid}/permissions", (HttpRequest r, Guid id, DmxShareRequest body) => As(r, user =>
            store.Change(user, id, "permissions", body.CanEdit, false)));
        app.MapPost("sharing/invites/{id:guid}/{action}", (HttpRequest r, Guid id, string action) => As(r, user => store.Change(user, id, action)));
        app.MapPost("sharing/dmx/invites/{id:guid}/{action}", (HttpRequest r, Guid id, string action) => As(r, user => store.Change(user, id, action)));

        app.MapGet("sharing/invites/{id:guid}/content", (HttpRequest r, Guid id) => As(r, user =>
            store.Received(user, id) is { } share ? store.PlaylistContent(share) : Error(403, "This playlist is not shared with you.")));
        app.MapPut("sharing/invites/{id:guid}/content", (HttpRequest r, Guid id, SharedPlaylistSave body) => As(r, user =>
        {
            if (store.Received(user, id) is not { CanEditPlaylist: true } share) return Error(403, "This shared playlist is read-only.");
            var owner = store.Account(share.OwnerId);
            if (owner.Current?.Id != body.SnapshotId) return Error(409, "The shared playlist changed since it was read. Sync again.");
            var playlist = JsonNode.Parse(body.Playlist.GetRawText())!.AsObject();
            if (!Is(playlist, share.ResourceId)) return Error(400, "The playlist is not the shared one.");
            var json = owner.Current.Json.DeepClone().AsObject();
            var playlists = json["Playlists"]!.AsArray();
            playlists[playlists.IndexOf(playlists.First(p => Is(p, share.ResourceId)))] = playlist;
            if (share.CanEditTimelines)
                foreach (var timeline in JsonNode.Parse(body.Timelines.GetRawText())!.AsArray())
                    Replace(Timelines(json), timeline!.DeepClone().AsObject());
            owner.SaveEdit(json, user.Email);
            return store.PlaylistContent(share);
        }));
        app.MapGet("sharing/invites/{id:guid}/files/{fileId}", (HttpRequest r, Guid id, string fileId) => As(r, user =>
            store.Received(user, id) is { } share && store.Account(share.OwnerId).Files.FirstOrDefault(f => f.Id == fileId) is { } file
                ? Results.Bytes(file.Data, file.ContentType) : Error(404, "Unknown file.")));

        app.MapGet("sharing/dmx/content", (HttpRequest r) => As(r, user => Results.Json(store.Shares
            .Where(s => s.Kind != "playlist" && s.RecipientUserId == user.Id && s.Status == "accepted" && store.Account(s.OwnerId).Current is not null)
            .GroupBy(s => s.OwnerId).Select(g => new
            {
                ownerId = g.Key, snapshotId = store.Account(g.Key).Current!.Id,
                entities = g.Select(s => (Share: s, Content: Find(store.Account(g.Key).Current!.Json, s.Kind, s.ResourceId)))
                    .Where(e => e.Content is not null).Select(e => new { kind = e.Share.Kind, id = e.Share.ResourceId, canEdit = e.Share.CanEditPlaylist, content = e.Content })
            }))));
        app.MapPut("sharing/dmx/owners/{ownerId:guid}/content", (HttpRequest r, Guid ownerId, DmxSaveRequest body) => As(r, user =>
        {
            var owner = store.Account(ownerId);
            if (owner.Current?.Id != body.SnapshotId) return Error(409, "The shared resources changed since they were read. Sync again.");
            var json = owner.Current.Json.DeepClone().AsObject();
            foreach (var entity in body.Entities)
            {
                if (!store.Shares.Any(s => s.OwnerId == ownerId && s.RecipientUserId == user.Id && s.Kind == entity.Kind && s.ResourceId == entity.Id && s.Status == "accepted" && s.CanEditPlaylist))
                    return Error(403, "This shared resource is read-only.");
                Replace(entity.Kind == "timeline" ? Timelines(json) : json["DmxLibrary"]!["Profiles"]!.AsArray(), JsonNode.Parse(entity.Content.GetRawText())!.AsObject());
            }
            owner.SaveEdit(json, user.Email);
            return Results.Ok();
        }));
        return app;
    }

    private const string NotIncluded = "Cloud sync is not included in your plan.";

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static bool Is(JsonNode? node, Guid id) => Guid.TryParse((string?)node?["Id"], out var value) && value == id;

    private static JsonArray Timelines(JsonObject snapshot) => snapshot["DmxLibrary"]!["Timelines"]!.AsArray();

    private static IEnumerable<JsonNode> Resources(JsonObject? snapshot, string kind)
        => (kind == "playlist" ? snapshot?["Playlists"] : snapshot?["DmxLibrary"]?[kind == "timeline" ? "Timelines" : "Profiles"])?.AsArray().OfType<JsonNode>() ?? [];

    private static JsonNode? Find(JsonObject? snapshot, string kind, Guid id) => Resources(snapshot, kind).FirstOrDefault(n => Is(n, id));

    /// <summary>Replaces the item with the same Id (or adds it); a timeline keeps the owner's reference video.</summary>
    private static void Replace(JsonArray items, JsonObject item)
    {
        var index = items.IndexOf(items.FirstOrDefault(n => Is(n, Guid.Parse((string)item["Id"]!))));
        if (item["Timeline"] is JsonObject timeline && timeline["ReferenceVideoPath"] is null && index >= 0)
            timeline["ReferenceVideoPath"] = items[index]!["Timeline"]?["ReferenceVideoPath"]?.DeepClone();
        if (index >= 0) items[index] = item;
        else items.Add(item);
    }

    /// <summary>The file references of a snapshot, rebuilt from its cloud:// media paths.</summary>
    private static JsonArray FileRefs(Account owner, IEnumerable<JsonNode> playlists, IEnumerable<JsonNode> timelines)
    {
        var uses = playlists.SelectMany(p => new[] { (p, "IdleImagePath") }.Concat(p["Buttons"]!.AsArray().OfType<JsonNode>()
                .SelectMany(b => new[] { (b, "FilePath"), (b, "CoverImagePath"), (b, "ActionImagePath") })))
            .Concat(timelines.Select(t => (t, "ReferenceVideoPath")));
        var refs = new JsonArray();
        foreach (var (item, property) in uses)
        {
            var path = (string?)(property == "ReferenceVideoPath" ? item!["Timeline"]![property] : item![property]);
            if (path?.StartsWith(CloudPrefix) == true && owner.Files.FirstOrDefault(f => f.Id == path[CloudPrefix.Length..]) is { } file)
                refs.Add(new JsonObject
                {
                    ["FileId"] = file.Id, ["Sha256"] = file.Sha256, ["OriginalFileName"] = file.OriginalFileName, ["ContentType"] = file.ContentType,
                    ["SizeBytes"] = file.SizeBytes, ["MediaRole"] = file.ContentType.Split('/')[0], ["ButtonId"] = item["Id"]!.DeepClone(), ["PropertyName"] = property
                });
        }
        return refs;
    }

    public sealed record UserRequest(string Email, bool CanSync, long? MaxStorageBytes);
    public sealed record WorkstationRequest(string MachineId, string WorkstationName, string AppVersion);
    public sealed record FileCheckRequest(string Sha256);
    public sealed record UploadStartRequest(string Sha256, string OriginalFileName, string ContentType, long SizeBytes, int ChunkSizeBytes);
    public sealed record FileReference(string FileId, string LogicalPath, string MediaRole);
    public sealed record SnapshotSaveRequest(string MachineId, string DeviceName, string AppVersion, int SchemaVersion, JsonElement SnapshotJson,
        List<FileReference> FileReferences, string? Note, string? ExpectedSnapshotId);
    public sealed record RestoreRequest(string? ExpectedSnapshotId, string MachineId, string WorkstationName, string AppVersion);
    public sealed record RecipientRequest(string Email);
    public sealed record Permissions(bool CanEditPlaylist, bool CanEditTimelines);
    public sealed record InviteRequest(string Email, Permissions Permissions);
    public sealed record DmxShareRequest(string Email, bool CanEdit);
    public sealed record SharedPlaylistSave(Guid SnapshotId, JsonElement Playlist, JsonElement Timelines);
    public sealed record DmxEntity(string Kind, Guid Id, bool CanEdit, JsonElement Content);
    public sealed record DmxSaveRequest(Guid SnapshotId, List<DmxEntity> Entities);

    private sealed record User(Guid Id, string Email, bool CanSync, long MaxStorageBytes);

    private sealed record StoredFile(string Id, string Sha256, string OriginalFileName, string ContentType, byte[] Data)
    {
        public long SizeBytes => Data.LongLength;
        public object Describe() => new { id = Id, sha256 = Sha256, originalFileName = OriginalFileName, contentType = ContentType, sizeBytes = SizeBytes };
    }

    private sealed class Upload(string id, Guid owner, string sha256, string name, string contentType, long size, int chunkSize)
    {
        public string Id { get; } = id;
        public Guid Owner { get; } = owner;
        public string Sha256 { get; } = sha256;
        public string Name { get; } = name;
        public string ContentType { get; } = contentType;
        public long Size { get; } = size;
        public int ChunkSize { get; } = chunkSize;
        public MemoryStream Data { get; } = new();
        public object Describe() => new { uploadId = Id, sha256 = Sha256, uploadedBytes = Data.Length, sizeBytes = Size, chunkSizeBytes = ChunkSize, status = "uploading", alreadyExists = false, file = (object?)null };
    }

    private sealed record Snapshot(Guid Id, long Revision, JsonObject Json, JsonNode? FileRefs, string? Note, DateTime CreatedAtUtc, string DeviceName)
    {
        public object Describe() => new { id = Id, revision = Revision, schemaVersion = 1, snapshotJson = Json, fileRefs = FileRefs ?? new JsonArray(), note = Note, createdAtUtc = CreatedAtUtc };

        public object Summary(bool isCurrent)
        {
            var playlists = Json["Playlists"]?.AsArray() ?? [];
            return new
            {
                id = Id, revision = Revision, isCurrent, createdAtUtc = CreatedAtUtc, deviceName = DeviceName, playlistCount = playlists.Count,
                buttonCount = playlists.Sum(p => p?["Buttons"]?.AsArray().Count ?? 0), timelineCount = Json["DmxLibrary"]?["Timelines"]?.AsArray().Count ?? 0,
                profileCount = Json["DmxLibrary"]?["Profiles"]?.AsArray().Count ?? 0
            };
        }
    }

    private sealed class Account
    {
        public List<StoredFile> Files { get; } = [];
        public List<Snapshot> Snapshots { get; } = [];
        public Snapshot? Current { get; private set; }

        /// <summary>A recipient's edit of the owner's library: its file list is rebuilt from its cloud:// media.</summary>
        public void SaveEdit(JsonObject json, string editor)
        {
            json["Files"] = FileRefs(this, Resources(json, "playlist"), Resources(json, "timeline"));
            Save(json, editor, "Shared edit", null);
        }

        /// <summary>Stores a new current revision and prunes the files no revision uses.</summary>
        public object Save(JsonObject json, string deviceName, string? note, JsonNode? fileRefs)
        {
            Current = new Snapshot(Guid.NewGuid(), Snapshots.Count + 1, json, fileRefs, note, DateTime.UtcNow, deviceName);
            Snapshots.Add(Current);
            var used = Snapshots.SelectMany(s => s.Json["Files"]?.AsArray() ?? []).Select(f => (string?)f!["FileId"]).ToHashSet();
            return new { snapshot = Current.Describe(), prunedOrphanFileCount = Files.RemoveAll(f => !used.Contains(f.Id)) };
        }
    }

    private sealed class Share(Guid id, Guid ownerId, string kind, Guid resourceId, string resourceName, string recipientEmail, Guid? recipientUserId)
    {
        public Guid Id { get; } = id;
        public Guid OwnerId { get; } = ownerId;
        public string Kind { get; } = kind;
        public Guid ResourceId { get; } = resourceId;
        public string ResourceName { get; } = resourceName;
        public string RecipientEmail { get; } = recipientEmail;
        public Guid? RecipientUserId { get; } = recipientUserId;
        public string Status { get; set; } = "pending";
        public bool CanEditPlaylist { get; set; }
        public bool CanEditTimelines { get; set; }
    }

    private sealed class Store
    {
        public Dictionary<Guid, User> Users { get; } = [];
        public Dictionary<string, string> Workstations { get; } = [];
        public Dictionary<string, Upload> Uploads { get; } = [];
        public List<Share> Shares { get; } = [];
        private readonly Dictionary<Guid, Account> _accounts = [];

        public Account Account(Guid userId) => _accounts.TryGetValue(userId, out var account) ? account : _accounts[userId] = new Account();

        public User? FindUser(string email) => Users.Values.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

        public Share? Received(User user, Guid id) => Shares.FirstOrDefault(s => s.Id == id && s.RecipientUserId == user.Id && s.Status == "accepted");

        public object Describe(Share share) => new
        {
            id = share.Id, ownerId = share.OwnerId, ownerEmail = Users[share.OwnerId].Email, playlistId = share.ResourceId, playlistName = share.ResourceName,
            recipientEmail = share.RecipientEmail, recipientUserId = share.RecipientUserId, status = share.Status,
            permissions = new { canEditPlaylist = share.CanEditPlaylist, canEditTimelines = share.CanEditTimelines }, resourceKind = share.Kind, isInherited = false
        };

        public IEnumerable<object> SharesOf(User user, string[] kinds)
            => Shares.Where(s => kinds.Contains(s.Kind) && (s.OwnerId == user.Id || s.RecipientUserId == user.Id)).Select(Describe);

        /// <summary>The caller's own resources with their shares, then the resources offered or shared to the caller.</summary>
        public IEnumerable<object> Catalogue(User user, string[] kinds)
        {
            var json = Account(user.Id).Current?.Json;
            var owned = kinds.SelectMany(kind => Resources(json, kind).Select(n => (Kind: kind, Id: Guid.Parse((string)n["Id"]!), Name: Name(n))));
            return owned.Select(o => (object)new
                {
                    ownerId = user.Id, ownerEmail = user.Email, playlistId = o.Id, name = o.Name, isOwner = true, resourceKind = o.Kind,
                    shares = Shares.Where(s => s.OwnerId == user.Id && s.Kind == o.Kind && s.ResourceId == o.Id).Select(Describe)
                })
                .Concat(Shares.Where(s => kinds.Contains(s.Kind) && s.RecipientUserId == user.Id && s.Status is "pending" or "accepted").Select(s => new
                {
                    ownerId = s.OwnerId, ownerEmail = Users[s.OwnerId].Email, playlistId = s.ResourceId, name = s.ResourceName, isOwner = false, resourceKind = s.Kind,
                    shares = new[] { Describe(s) }.AsEnumerable()
                }));
        }

        private static string Name(JsonNode node) => (string?)(node["Timeline"]?["Name"] ?? node["Name"]) ?? "";

        public IResult Invite(User owner, string kind, Guid resourceId, string email, bool canEdit, bool canEditTimelines)
        {
            var resource = Find(Account(owner.Id).Current?.Json, kind, resourceId);
            if (resource is null) return Error(404, "Sync this resource to the cloud before sharing it.");
            var share = Shares.FirstOrDefault(s => s.OwnerId == owner.Id && s.Kind == kind && s.ResourceId == resourceId && string.Equals(s.RecipientEmail, email, StringComparison.OrdinalIgnoreCase));
            if (share is null) Shares.Add(share = new Share(Guid.NewGuid(), owner.Id, kind, resourceId, Name(resource), email.Trim(), FindUser(email)?.Id));
            share.Status = share.Status == "accepted" ? "accepted" : "pending";
            (share.CanEditPlaylist, share.CanEditTimelines) = (canEdit, canEditTimelines);
            return Results.Json(Describe(share));
        }

        /// <summary>Owners revoke and change permissions; recipients accept and leave.</summary>
        public IResult Change(User user, Guid id, string action, bool canEdit = false, bool canEditTimelines = false)
        {
            var share = Shares.FirstOrDefault(s => s.Id == id);
            var allowed = action switch
            {
                "permissions" or "revoke" => share?.OwnerId == user.Id,
                "accept" => share?.RecipientUserId == user.Id && share.Status == "pending",
                "leave" => share?.RecipientUserId == user.Id,
                _ => false
            };
            if (share is null || !allowed) return Error(403, "This sharing action is not allowed.");
            if (action == "permissions") (share.CanEditPlaylist, share.CanEditTimelines) = (canEdit, canEditTimelines);
            // The client reads a share that has ended, whether left or revoked, as "revoked".
            else share.Status = action == "accept" ? "accepted" : "revoked";
            return Results.Json(Describe(share));
        }

        /// <summary>A shared playlist as it stands in the owner's current revision, with the timelines its buttons use.</summary>
        public IResult PlaylistContent(Share share)
        {
            var owner = Account(share.OwnerId);
            var playlist = Find(owner.Current?.Json, "playlist", share.ResourceId);
            if (playlist is null) return Error(404, "The shared playlist is no longer in the owner's library.");
            var timelineIds = playlist["Buttons"]!.AsArray().Select(b => (string?)b!["DmxTimelineId"]).Where(id => id is not null).Select(id => Guid.Parse(id!)).ToHashSet();
            var timelines = new JsonArray(Timelines(owner.Current!.Json).Where(t => timelineIds.Contains(Guid.Parse((string)t!["Id"]!))).Select(t => t!.DeepClone()).ToArray());
            return Results.Json(new
            {
                snapshotId = owner.Current.Id, revision = owner.Current.Revision, share = Describe(share), playlist,
                timelines, files = FileRefs(owner, [playlist], timelines.OfType<JsonNode>())
            });
        }
    }
}
