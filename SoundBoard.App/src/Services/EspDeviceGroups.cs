using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>
/// A device's group selection as one coherent snapshot, read at a single revision.
/// </summary>
public sealed record EspGroupSelection(
    int Revision,
    bool AllGroups,
    bool IncludeFree,
    HashSet<Guid> Enabled,
    HashSet<Guid> Available);

/// <summary>
/// Reads a device's show-group selection (player_groups_get). Reads walk the paginated group list
/// pinned to one (revision, archive_generation) pair: a changed pair mid-pagination is a conflict.
/// </summary>
public sealed class EspDeviceGroups
{
    private readonly IEspDmxDeviceService service;
    private readonly EspDmxDevice device;
    private readonly EspDmxTransport? transport;

    public EspDeviceGroups(IEspDmxDeviceService service, EspDmxDevice device, EspDmxTransport? transport)
    {
        this.service = service;
        this.device = device;
        this.transport = transport;
    }

    public async Task<EspGroupSelection> ReadAsync(CancellationToken token)
    {
        if (!device.GroupSelectionSupported)
        {
            throw new EspDmxCommandException("unsupported");
        }

        var enabled = new HashSet<Guid>();
        var available = new HashSet<Guid>();
        int offset = 0;
        // -1 marks that no page has been read, so the first request carries no revision pin.
        int revision = -1;
        int generation = -1;
        bool allGroups = false;
        bool includeFree = false;
        do
        {
            var body = new Dictionary<string, object?> { ["offset"] = offset };
            // Later pages echo the first page's revision and generation so the device serves the
            // same snapshot.
            if (revision >= 0)
            {
                body["revision"] = revision;
                body["archive_generation"] = generation;
            }
            JsonElement response = await service.TimelineCommandAsync(device, "player_groups_get", body, token, transport ?? EspDmxTransport.Automatic);
            int pageRevision = response.GetProperty("revision").GetInt32();
            int pageGeneration = response.GetProperty("archive_generation").GetInt32();
            // Any change of either value between pages means the pages mix two states and the
            // whole read is abandoned.
            if (revision >= 0 && (pageRevision != revision || pageGeneration != generation))
            {
                throw new EspDmxCommandException("revision_conflict");
            }

            revision = pageRevision;
            generation = pageGeneration;
            // These flags are taken from the last page; pinning keeps them consistent with the
            // first.
            allGroups = response.GetProperty("all_groups").GetBoolean();
            includeFree = response.GetProperty("include_free").GetBoolean();
            foreach (JsonElement group in response.GetProperty("groups").EnumerateArray())
            {
                // Ids must be 32-digit hex without hyphens, non-empty and unique across all pages;
                // a duplicate also signals overlapping pages.
                if (!Guid.TryParseExact(group.GetProperty("id").GetString(), "N", out var id) || id == Guid.Empty
                    || !available.Add(id))
                {
                    throw new InvalidDataException("invalid_groups");
                }

                if (group.GetProperty("enabled").GetBoolean())
                {
                    enabled.Add(id);
                }
            }

            // next_offset 0 terminates; a forward position must equal the entries delivered so far.
            // Anything else is a malformed page and is rejected instead of looping on a repeated offset.
            int next = response.GetProperty("next_offset").GetInt32();
            // Each nonzero next offset must move forward and equal the ids received so far, e.g.
            // 50 after a first page of 50, which also rules out endless loops.
            if (next != 0 && (next <= offset || next != available.Count))
            {
                throw new InvalidDataException("invalid_offset");
            }

            offset = next;
        } while (offset != 0);

        return new EspGroupSelection(revision, allGroups, includeFree, enabled, available);
    }

    /// <summary>
    /// Replaces the selection read at selection.Revision (player_groups_begin, the enabled ids in chunks of 16,
    /// player_groups_commit) and returns the new revision; any failure aborts the transfer.
    /// </summary>
    public async Task<int> WriteAsync(EspGroupSelection selection, CancellationToken token)
    {
        var route = transport ?? EspDmxTransport.Automatic;
        var transfer = Guid.NewGuid().ToString("N");
        var ids = selection.Enabled.Select(id => id.ToString("N")).ToArray();
        try
        {
            await service.TimelineCommandAsync(device, "player_groups_begin", new() { ["transfer_id"] = transfer, ["base_revision"] = selection.Revision,
                ["all_groups"] = selection.AllGroups, ["include_free"] = selection.IncludeFree, ["count"] = ids.Length }, token, route);
            for (var offset = 0; offset < ids.Length; offset += 16)
                await service.TimelineCommandAsync(device, "player_groups_chunk", new() { ["transfer_id"] = transfer, ["offset"] = offset,
                    ["groups"] = ids.Skip(offset).Take(16).ToArray() }, token, route);
            var commit = await service.TimelineCommandAsync(device, "player_groups_commit", new() { ["transfer_id"] = transfer }, token, route);
            return commit.GetProperty("revision").GetInt32();
        }
        catch
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await service.TimelineCommandAsync(device, "player_groups_abort", new() { ["transfer_id"] = transfer }, cleanup.Token, route); }
            catch { }
            throw;
        }
    }
}
