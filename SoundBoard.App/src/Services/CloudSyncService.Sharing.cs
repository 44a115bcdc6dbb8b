/*
 * Sharing half of the cloud sync service. Each request method builds an authorized request with
 * CreateAuthorizedRequest, sends it through the shared _httpClient, and passes the response to
 * EnsureSuccessAsync before reading any body, so an error status surfaces before deserialization.
 * Playlist sharing and DMX sharing use parallel endpoint families under "sharing/" and
 * "sharing/dmx/". The two Refresh methods make no network calls; they pass already fetched
 * catalogues or shares to local state stores, together with the current user id and sync scope.
 * The private records at the end carry snapshot and upload data.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.Auth;
namespace SoundBoard.App.Services;

public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
{
    /// <summary>
    /// kind and id go straight into the path. The body carries the recipient email and the edit
    /// flag.
    /// </summary>
    public async Task SaveDmxShareAsync(string kind, Guid id, string email, bool edit, CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Post, $"sharing/dmx/{kind}/{id}/invites");
        request.Content = JsonContent.Create(new DmxShareRequest(email, edit));
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }
    public async Task ChangeDmxShareAsync(PlaylistShareResponse share, string action, bool edit = false, CancellationToken ct = default)
    {
        // Only these four actions get through, and anything else throws before a request is built.
        // This keeps the action, which becomes a path segment, to a known set.
        if (action is not ("permissions" or "accept" or "leave" or "revoke"))
            throw new ArgumentException("Invalid sharing action.");
        // An inherited share has no invite of its own to change. Only a permissions change is
        // allowed, and it is done by posting a new invite on the shared resource, identified by
        // ResourceKind and PlaylistId.
        if (share.IsInherited)
        {
            if (action != "permissions")
                throw new InvalidOperationException(DesktopText.Get("Sharing_InheritedHint"));
            await SaveDmxShareAsync(share.ResourceKind, share.PlaylistId, share.RecipientEmail, edit, ct);
            return;
        }
        // "permissions" uses PUT and carries a body. accept, leave and revoke use POST with no
        // body.
        using var request = CreateAuthorizedRequest(action == "permissions" ? HttpMethod.Put : HttpMethod.Post, $"sharing/dmx/invites/{share.Id}/{action}");
        if (action == "permissions") request.Content = JsonContent.Create(new DmxShareRequest(share.RecipientEmail, edit));
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }
    public async Task<List<CloudPlaylistSummary>> ListCloudPlaylistsAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/catalogue");
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        // A null JSON body becomes an empty list, so callers never receive null.
        return await response.Content.ReadFromJsonAsync<List<CloudPlaylistSummary>>(ct) ?? [];
    }
    public async Task<List<PlaylistShareResponse>> ListSharesAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/playlists");
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<List<PlaylistShareResponse>>(ct) ?? [];
    }

    public async Task SaveShareAsync(
        Guid playlistId,
        string email,
        PlaylistSharePermissions permissions,
        CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(
            HttpMethod.Post,
            $"sharing/playlists/{playlistId}/invites");
        // The invite body pairs the recipient email with the full permissions value.
        request.Content = JsonContent.Create(new PlaylistShareInviteRequest(
            email,
            permissions));
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    public async Task ChangeShareAsync(
        Guid id,
        string action,
        PlaylistSharePermissions? permissions = null,
        CancellationToken ct = default)
    {
        // This uses the same action allow-list as ChangeDmxShareAsync.
        if (action is not ("permissions" or "accept" or "leave" or "revoke"))
            throw new ArgumentException("Invalid sharing action.");
        using var request = CreateAuthorizedRequest(
            action == "permissions" ? HttpMethod.Put : HttpMethod.Post,
            $"sharing/invites/{id}/{action}");
        // Unlike the DMX variant, whether a body is sent depends only on permissions being
        // non-null, not on the action. A "permissions" call with null permissions sends a PUT with
        // no body.
        if (permissions is not null) request.Content = JsonContent.Create(permissions);
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }
    public async Task<bool> SharingRecipientExistsAsync(string email, CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "sharing/recipient/check"); request.Content = JsonContent.Create(new SharingRecipientCheckRequest(email));
        using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
        // The response is read as a bare JSON boolean.
        return await response.Content.ReadFromJsonAsync<bool>(ct);
    }

    /// <summary>
    /// Guid.Parse throws if AuthUserId is not a valid GUID string.
    /// </summary>
    public bool RefreshDmxPermissions(IReadOnlyList<CloudPlaylistSummary> catalogue) => SharedDmxStateStore.RefreshPermissions(_mediaLibraryService.GetLibraryRoot(), Guid.Parse(_appSettings.AuthUserId), GetSyncScope(), catalogue);
    public bool RefreshPlaylistPermissions(IEnumerable<Playlist> playlists, IReadOnlyList<PlaylistShareResponse> shares)
    {
        string currentScope = GetSyncScope();
        var currentUser = Guid.Parse(_appSettings.AuthUserId);
        bool changed = false;
        // |= does not short-circuit, so every playlist is refreshed. The result is true if any of
        // them changed.
        foreach (var playlist in playlists) changed |= PlaylistSharingState.RefreshPermissions(playlist, currentUser, currentScope, shares);
        return changed;
    }

    public async Task<List<CloudPlaylistSummary>> ListDmxSharesAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/dmx/catalogue");
        using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<List<CloudPlaylistSummary>>(ct) ?? [];
    }
    public async Task<List<PlaylistShareResponse>> ListDmxInvitationsAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "sharing/dmx/invites");
        using var response = await _httpClient.SendAsync(request, ct); await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<List<PlaylistShareResponse>>(ct) ?? [];
    }
    /// <summary>
    /// Matches JSON property names regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// PlaylistGroups and CreatedAtUtc are cleared before serializing. Two snapshots that differ
    /// only in those values then give identical strings, so the string can compare library content.
    /// </summary>
    private static string CanonicalLibraryJson(CloudLibrarySnapshot snapshot)
        => JsonSerializer.Serialize(snapshot with { PlaylistGroups = null, CreatedAtUtc = default });
    /// <summary>
    /// Groups a DMX snapshot, a set of retired entity keys and a Guid-to-Guid map into one result.
    /// </summary>
    private sealed record CopyAdoptionResult(
        DmxLibrarySnapshot Dmx,
        HashSet<CloudSyncEntityKey> Retired,
        Dictionary<Guid, Guid> ExpectedShares);
    /// <summary>
    /// Identifies one local file by the button and property that reference it, plus its media role
    /// and display name.
    /// </summary>
    private sealed record CloudLocalFileCandidate(
        Guid ButtonId,
        string PropertyName,
        string SourcePath,
        string MediaRole,
        string DisplayName);

    /// <summary>
    /// Pairs a local file candidate with its SHA-256 text and its byte size.
    /// </summary>
    private sealed record CloudPendingUpload(
        CloudLocalFileCandidate Candidate,
        string Sha256,
        long SizeBytes);

    private sealed partial record CloudLibrarySnapshot(
        string FormatVersion,
        DateTime CreatedAtUtc,
        List<Playlist> Playlists,
        List<CloudLibraryFileRef> Files,
        DmxLibrarySnapshot? DmxLibrary = null,
        List<CloudPlaylistGroup>? PlaylistGroups = null);

    private sealed partial record CloudLibraryFileRef(
        string FileId,
        string Sha256,
        string OriginalFileName,
        string? ContentType,
        long SizeBytes,
        string MediaRole,
        Guid ButtonId,
        string PropertyName);
}
