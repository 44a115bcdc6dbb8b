/*
 * Performs a three-way merge of sync entities (baseline, local, remote) keyed by kind and id,
 * comparing JSON payloads by structure rather than by text. Merge indexes the three inputs, walks
 * every key in a fixed order and, for each key, keeps whichever side changed, picks the newer
 * fixture profile, or records a conflict. MergePersonal wraps Merge for entities that vanished
 * locally but still exist remotely. DeduplicateProfiles and EnsureNoWholeLibraryRemoval then act
 * on a finished merge result, collapsing duplicate fixture profiles and refusing results that
 * empty a whole library kind.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SoundBoard.App.Services;

public static class CloudSyncMerge
{
    /// <summary>
    /// Throws if every local entity of a checked kind appears in Deleted. A kind with no local
    /// entities passes. For example, two local playlists that are both deleted throw, but keeping
    /// one of them passes.
    /// </summary>
    public static void EnsureNoWholeLibraryRemoval(IEnumerable<CloudSyncEntity> local, CloudSyncMergeResult merge)
    {
        var deleted = merge.Deleted.ToHashSet();
        foreach (var kind in new[] { CloudSyncEntityKind.Playlist, CloudSyncEntityKind.Timeline, CloudSyncEntityKind.FixtureProfile })
        {
            var entities = local.Where(e => e.Key.Kind == kind).Select(e => e.Key).ToList();
            if (entities.Count > 0 && entities.All(deleted.Contains))
                throw new InvalidOperationException(DesktopText.Get("Sync_WholeLibraryRemovalBlocked"));
        }
    }

    public static CloudSyncMergeResult MergePersonal(IEnumerable<CloudSyncEntity> baseline, IEnumerable<CloudSyncEntity> local,
        IEnumerable<CloudSyncEntity> remote, bool recoverMissing, IReadOnlySet<CloudSyncEntityKey>? intentionalDeletions = null)
    {
        var original = Index(baseline ?? Array.Empty<CloudSyncEntity>());
        var ours = Index(local);
        var theirs = Index(remote);
        // Missing keys are in the baseline and remote but absent locally, and are not listed as
        // intentional deletions. With a null set, every such key counts as missing.
        var missing = original.Keys.Where(k => !ours.ContainsKey(k) && theirs.ContainsKey(k) && intentionalDeletions?.Contains(k) != true).ToHashSet();
        // These keys are stripped from the baseline and remote first. Otherwise Merge would treat
        // remote-equals-baseline with local absent as a local deletion and silently delete them.
        var merge = Merge(original.Values.Where(e => !missing.Contains(e.Key)), ours.Values, theirs.Values.Where(e => !missing.Contains(e.Key)));
        var recovered = recoverMissing ? missing.Select(k => theirs[k]) : Enumerable.Empty<CloudSyncEntity>();
        // Without recovery, each missing key becomes a conflict with no local version, asking the
        // user to confirm the deletion; keeping both copies is not offered.
        var missingConflicts = recoverMissing ? Enumerable.Empty<CloudSyncConflict>() : missing.Select(k => new CloudSyncConflict(k, original[k], null, theirs[k]) { ConfirmLocalDeletion = true, CanKeepBoth = false });
        return new(merge.Entities.Concat(recovered).ToList(), merge.Deleted,
            merge.Conflicts.Concat(missingConflicts).ToList());
    }

    public static CloudSyncMergeResult Merge(IEnumerable<CloudSyncEntity> baseline, IEnumerable<CloudSyncEntity> local,
        IEnumerable<CloudSyncEntity> remote)
    {
        var original = Index(baseline ?? Array.Empty<CloudSyncEntity>());
        var ours = Index(local);
        var theirs = Index(remote);
        var entities = new List<CloudSyncEntity>();
        var deleted = new List<CloudSyncEntityKey>();
        var conflicts = new List<CloudSyncConflict>();
        // Sorting by kind and then id makes the output order independent of input order.
        foreach (var key in original.Keys.Concat(ours.Keys).Concat(theirs.Keys).Distinct().OrderBy(k => k.Kind).ThenBy(k => k.Id))
        {
            original.TryGetValue(key, out var baseEntity);
            ours.TryGetValue(key, out var oursEntity);
            theirs.TryGetValue(key, out var theirsEntity);
            // Rules are tried in order. If both sides are equal, including both absent, ours is
            // kept. For two fixture profiles, distinct parseable dates pick the later one.
            // Otherwise, an equal definition picks the later date, or ours on a tie or when
            // neither date parses. After that, an unchanged side yields the other side; anything
            // else is a conflict.
            if (Same(oursEntity, theirsEntity)) Add(baseEntity, oursEntity);
            else if (key.Kind == CloudSyncEntityKind.FixtureProfile && oursEntity is not null && theirsEntity is not null
                && CompareProfileDates(oursEntity.Payload, theirsEntity.Payload) is { } exactProfileOrder)
                Add(baseEntity, exactProfileOrder > 0 ? oursEntity : theirsEntity);
            else if (key.Kind == CloudSyncEntityKind.FixtureProfile && oursEntity is not null && theirsEntity is not null
                && SameProfileDefinition(oursEntity.Payload, theirsEntity.Payload))
                Add(baseEntity, ProfileDate(oursEntity.Payload) >= ProfileDate(theirsEntity.Payload) ? oursEntity : theirsEntity);
            else if (Same(oursEntity, baseEntity)) Add(baseEntity, theirsEntity);
            else if (Same(theirsEntity, baseEntity)) Add(baseEntity, oursEntity);
            else conflicts.Add(new(key, baseEntity, oursEntity, theirsEntity));

            // A null result with a baseline entity means the key was removed and is recorded in
            // Deleted. A null result without a baseline entity records nothing.
            void Add(CloudSyncEntity? baseValue, CloudSyncEntity? result)
            {
                if (result is not null) entities.Add(result);
                else if (baseValue is not null) deleted.Add(key);
            }
        }
        return new(entities, deleted, conflicts);
    }
    /// <summary>
    /// A missing, non-string or unparseable date becomes MinValue, so it orders as oldest.
    /// </summary>
    private static DateTimeOffset ProfileDate(JsonElement profile) =>
        profile.TryGetProperty("LastModifiedUtc", out var value) && value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out var date) ? date : DateTimeOffset.MinValue;

    /// <summary>
    /// Compares two profiles with Id and LastModifiedUtc removed, so copies that differ only in
    /// identity or timestamp match.
    /// </summary>
    internal static bool SameProfileDefinition(JsonElement a, JsonElement b)
    {
        static JsonElement Definition(JsonElement value) => JsonSerializer.SerializeToElement(
            value.EnumerateObject().Where(p => p.Name is not ("Id" or "LastModifiedUtc")).ToDictionary(p => p.Name, p => p.Value));
        return Equivalent(Definition(a), Definition(b));
    }

    public static CloudSyncMergeResult DeduplicateProfiles(CloudSyncMergeResult merge, IReadOnlySet<Guid>? protectedIds = null)
    {
        var entities = merge.Entities.ToDictionary(e => e.Key);
        var deleted = merge.Deleted.ToHashSet();
        var accepted = new List<CloudSyncEntity>();
        // Ordering by id makes the lowest id in each group of equal definitions the survivor.
        // Protected profiles are neither removed nor used as survivors.
        foreach (var profile in entities.Values.Where(e => e.Key.Kind == CloudSyncEntityKind.FixtureProfile && protectedIds?.Contains(e.Key.Id) != true).OrderBy(e => e.Key.Id).ToArray())
        {
            var existing = accepted.FirstOrDefault(e => SameProfileDefinition(e.Payload, profile.Payload));
            if (existing is null)
            {
                accepted.Add(profile);
                continue;
            }

            // The survivor's current payload is read from the dictionary because an earlier
            // duplicate may already have replaced it. A newer duplicate's payload is copied in,
            // with its Id rewritten to the survivor's id.
            if (ProfileDate(profile.Payload) > ProfileDate(entities[existing.Key].Payload))
            {
                var node = JsonNode.Parse(profile.Payload.GetRawText())!.AsObject();
                node["Id"] = existing.Key.Id;
                entities[existing.Key] = existing with { Payload = JsonSerializer.SerializeToElement(node) };
            }
            entities.Remove(profile.Key);
            deleted.Add(profile.Key);
        }
        var remainingConflicts = new List<CloudSyncConflict>();
        foreach (var conflict in merge.Conflicts)
        {
            // A conflict is dropped, and its key marked deleted, only when each present version is
            // an unprotected fixture profile that has an equal-definition twin under another key.
            // A conflict with no versions is kept.
            var versions = new[] { conflict.Local, conflict.Remote }.OfType<CloudSyncEntity>().ToArray();
            if (versions.Length > 0 && versions.All(v => v.Key.Kind == CloudSyncEntityKind.FixtureProfile && protectedIds?.Contains(v.Key.Id) != true)
                && versions.All(v => entities.Values.Any(e => e.Key.Kind == CloudSyncEntityKind.FixtureProfile && protectedIds?.Contains(e.Key.Id) != true
                    && e.Key != v.Key && SameProfileDefinition(e.Payload, v.Payload))))
            {
                deleted.Add(conflict.Key);
                continue;
            }
            remainingConflicts.Add(conflict);
        }
        return new(entities.Values.ToList(), deleted.ToList(), remainingConflicts);
    }

    /// <summary>
    /// Returns null when either date is missing or unparseable, or when the dates are equal, so
    /// Merge falls through to its later rules. Otherwise it returns the sign of the local-to-remote
    /// comparison.
    /// </summary>
    internal static int? CompareProfileDates(JsonElement local, JsonElement remote)
        => local.TryGetProperty("LastModifiedUtc", out var l) && l.ValueKind == JsonValueKind.String
            && l.TryGetDateTimeOffset(out var a) && remote.TryGetProperty("LastModifiedUtc", out var r)
            && r.ValueKind == JsonValueKind.String && r.TryGetDateTimeOffset(out var b) && a != b
                ? a.CompareTo(b)
                : null;

    private static Dictionary<CloudSyncEntityKey, CloudSyncEntity> Index(IEnumerable<CloudSyncEntity> entities)
    {
        var result = new Dictionary<CloudSyncEntityKey, CloudSyncEntity>();
        foreach (var entity in entities)
        {
            // Rejects an empty id, an undefined kind or a non-object payload. Later object
            // enumeration relies on the payload being an object.
            if (entity.Key.Id == Guid.Empty || !Enum.IsDefined(entity.Key.Kind) || entity.Payload.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new ArgumentException(DesktopText.Get("UI_A_sync_entity_requires_a_385b164b"));
            // Cloning detaches the payload from the caller's JsonDocument. A repeated key within
            // one input throws.
            if (!result.TryAdd(entity.Key, entity with { Payload = entity.Payload.Clone() })) throw new ArgumentException(DesktopText.Format("UI_Duplicate_sync_entity_0_12498a0f", entity.Key));
        }
        return result;
    }
    private static bool Same(CloudSyncEntity? left, CloudSyncEntity? right)
        => left is null || right is null ? left == right : Equivalent(left.Payload, right.Payload);
    private static bool Equivalent(JsonElement left, JsonElement right)
    {
        if (left.ValueKind != right.ValueKind) return false;
        return left.ValueKind switch
        {
            JsonValueKind.Object => left.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal) is var a
                && right.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal) is var b
                && a.Count == b.Count
                && a.All(p => b.TryGetValue(p.Key, out var value) && Equivalent(p.Value, value)),
            JsonValueKind.Array => left.GetArrayLength() == right.GetArrayLength()
                && left.EnumerateArray().Zip(right.EnumerateArray()).All(p => Equivalent(p.First, p.Second)),
            JsonValueKind.String => left.GetString() == right.GetString(),
            JsonValueKind.Number => left.TryGetDecimal(out var a) && right.TryGetDecimal(out var b) ? a == b : left.GetRawText() == right.GetRawText(),
            _ => left.GetRawText() == right.GetRawText()
        };
    }
}
