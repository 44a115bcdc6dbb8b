/*
 * Computes a three-way merge of synced library entities from a baseline snapshot, the local copy
 * and the remote copy, keyed by kind and id. Each input is validated and indexed, then every key
 * is resolved to a winner, a deletion or a conflict by comparing payloads structurally.
 * MergePersonal wraps Merge to hold back entities that vanished locally but still exist remotely,
 * either restoring them or turning them into conflicts flagged for deletion confirmation.
 * EnsureNoWholeLibraryRemoval is a separate check on a finished merge that rejects it when every
 * local item of a guarded kind would be deleted.
 */
using System.Text.Json;

namespace SoundBoard.App.Services;

public static class CloudSyncMerge
{
    public static void EnsureNoWholeLibraryRemoval(
        IEnumerable<CloudSyncEntity> local,
        CloudSyncMergeResult merge)
    {
        var deleted = merge.Deleted.ToHashSet();
        foreach (var kind in new[] { CloudSyncEntityKind.Playlist, CloudSyncEntityKind.Timeline, CloudSyncEntityKind.FixtureProfile })
        {
            var keys = local.Where(e => e.Key.Kind == kind).Select(e => e.Key).ToList();
            // A kind with no local entities is skipped, so an empty library never trips the check;
            // only the Playlist, Timeline and FixtureProfile kinds are checked.
            if (keys.Count > 0 && keys.All(deleted.Contains))
            {
                throw new InvalidOperationException(
                    DesktopText.Get("Sync_WholeLibraryRemovalBlocked"));
            }
        }
    }

    public static CloudSyncMergeResult MergePersonal(
        IEnumerable<CloudSyncEntity> baseline,
        IEnumerable<CloudSyncEntity> local,
        IEnumerable<CloudSyncEntity> remote,
        bool recoverMissing,
        IReadOnlySet<CloudSyncEntityKey>? intentionalDeletions = null)
    {
        var original = Index(baseline ?? Array.Empty<CloudSyncEntity>());
        var ours = Index(local);
        var theirs = Index(remote);
        // Keys present in the baseline and the remote but absent locally count as missing, unless
        // listed as intentional; a null set treats no key as intentional. Example: baseline A, no
        // local A, remote A unchanged would otherwise let Merge record A as deleted.
        var missing = original.Keys.Where(k => !ours.ContainsKey(k) && theirs.ContainsKey(k) && intentionalDeletions?.Contains(k) != true).ToHashSet();
        // Filtering the missing keys out of baseline and remote means Merge sees them nowhere, so
        // it neither deletes nor reports them; they are handled only below.
        var automatic = Merge(
            original.Values.Where(e => !missing.Contains(e.Key)),
            ours.Values,
            theirs.Values.Where(e => !missing.Contains(e.Key)));
        var recovered = recoverMissing ? missing.Select(k => theirs[k]) : Enumerable.Empty<CloudSyncEntity>();
        var missingConflicts = recoverMissing
            ? Enumerable.Empty<CloudSyncConflict>()
            : missing.Select(k => new CloudSyncConflict(k, original[k], null, theirs[k]) { ConfirmLocalDeletion = true, CanKeepBoth = false });
        return new CloudSyncMergeResult(automatic.Entities.Concat(recovered).ToList(), automatic.Deleted, automatic.Conflicts.Concat(missingConflicts).ToList());
    }

    public static CloudSyncMergeResult Merge(
        IEnumerable<CloudSyncEntity> baseline,
        IEnumerable<CloudSyncEntity> local,
        IEnumerable<CloudSyncEntity> remote)
    {
        var original = Index(baseline ?? Array.Empty<CloudSyncEntity>());
        var ours = Index(local);
        var theirs = Index(remote);
        var winners = new List<CloudSyncEntity>();
        var deleted = new List<CloudSyncEntityKey>();
        var conflicts = new List<CloudSyncConflict>();
        // Sorting by kind then id keeps the output order the same whatever the input order.
        var keys = original.Keys.Concat(ours.Keys).Concat(theirs.Keys).Distinct().OrderBy(k => k.Kind).ThenBy(k => k.Id);

        foreach (var key in keys)
        {
            original.TryGetValue(key, out var baselineEntity);
            ours.TryGetValue(key, out var localEntity);
            theirs.TryGetValue(key, out var remoteEntity);

            CloudSyncEntity? winner;
            // A null entity means absent, and two nulls match. Example: baseline A, no local A,
            // remote A unchanged makes Same(remote, baseline) true, the winner is the null local
            // side, and A goes to deleted. If both sides changed it differently, the key becomes a
            // conflict.
            if (Same(localEntity, remoteEntity)) winner = localEntity;
            else if (Same(localEntity, baselineEntity)) winner = remoteEntity;
            else if (Same(remoteEntity, baselineEntity)) winner = localEntity;
            else
            {
                conflicts.Add(new CloudSyncConflict(key, baselineEntity, localEntity, remoteEntity));
                continue;
            }

            // A null winner means the chosen side removed the entity; it is reported as deleted
            // only when the baseline had it.
            if (winner is not null) winners.Add(winner);
            else if (baselineEntity is not null) deleted.Add(key);
        }

        return new CloudSyncMergeResult(winners, deleted, conflicts);
    }

    private static Dictionary<CloudSyncEntityKey, CloudSyncEntity> Index(IEnumerable<CloudSyncEntity> entities)
    {
        var result = new Dictionary<CloudSyncEntityKey, CloudSyncEntity>();
        foreach (var entity in entities)
        {
            // Each entity needs a non-empty id, a defined kind and an object payload, otherwise
            // indexing fails with an exception.
            if (entity.Key.Id == Guid.Empty ||
                !Enum.IsDefined(entity.Key.Kind) ||
                entity.Payload.ValueKind != JsonValueKind.Object)
                throw new ArgumentException(DesktopText.Get("UI_A_sync_entity_requires_a_385b164b"));
            // Clone gives a payload that no longer depends on the source JsonDocument's lifetime;
            // a repeated key throws instead of overwriting the earlier entry.
            if (!result.TryAdd(entity.Key, entity with { Payload = entity.Payload.Clone() }))
                throw new ArgumentException(DesktopText.Format("UI_Duplicate_sync_entity_0_12498a0f", entity.Key));
        }
        return result;
    }

    private static bool Same(CloudSyncEntity? left, CloudSyncEntity? right) =>
        left is not null && right is not null
            ? Equivalent(left.Payload, right.Payload)
            : left is null && right is null;

    private static bool Equivalent(JsonElement left, JsonElement right)
    {
        if (left.ValueKind != right.ValueKind) return false;

        switch (left.ValueKind)
        {
            case JsonValueKind.Object:
                // Property order is ignored and names compare ordinally; a payload with a repeated
                // property name makes ToDictionary throw.
                var leftProperties = left.EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
                var rightProperties = right.EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
                return leftProperties.Count == rightProperties.Count
                    && leftProperties.All(p => rightProperties.TryGetValue(p.Key, out var value)
                        && Equivalent(p.Value, value));

            case JsonValueKind.Array:
                // Arrays compare element by element, so order matters.
                return left.GetArrayLength() == right.GetArrayLength()
                    && left.EnumerateArray().Zip(right.EnumerateArray()).All(p => Equivalent(p.First, p.Second));

            case JsonValueKind.String:
                return left.GetString() == right.GetString();

            case JsonValueKind.Number:
                // Decimal comparison treats 1 and 1.0 as equal; a number that does not fit in a
                // decimal falls back to exact raw text.
                return left.TryGetDecimal(out var leftNumber) && right.TryGetDecimal(out var rightNumber)
                    ? leftNumber == rightNumber
                    : left.GetRawText() == right.GetRawText();

            default:
                // True, false and null compare by their literal text.
                return left.GetRawText() == right.GetRawText();
        }
    }
}
