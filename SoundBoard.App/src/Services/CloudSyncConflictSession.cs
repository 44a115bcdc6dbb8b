/*
 * Remembers one conflict choice for an apply-to-all session and reuses it only for later conflicts
 * that CanApply accepts.
 */
namespace SoundBoard.App.Services;

public sealed class CloudSyncConflictSession
{
    private CloudSyncChoice? _choice;

    public bool TryGetChoice(CloudSyncConflict conflict, out CloudSyncChoice choice)
    {
        // Sets choice to Cancel when nothing is remembered, so callers must go by the return
        // value.
        choice = _choice ?? CloudSyncChoice.Cancel;
        return _choice is { } selected && CanApply(conflict, selected);
    }

    public void Remember(CloudSyncConflict conflict, CloudSyncChoice choice, bool applyToAll)
        => _choice = applyToAll && CanApply(conflict, choice) ? choice : null;

    public static bool CanApply(CloudSyncConflict conflict, CloudSyncChoice choice)
    {
        // Adoptions and local-deletion confirmations always need a fresh answer; remote-only
        // conflicts take only Remote.
        if (conflict.Adoption != null || conflict.ConfirmLocalDeletion) return false;
        if (conflict.RemoteOnly && choice != CloudSyncChoice.Remote) return false;
        // For example, KeepBoth needs a Button conflict with no dependency, CanKeepBoth set and
        // both sides present.
        return choice switch
        {
            CloudSyncChoice.Local => conflict.Dependency is null || conflict.Local is not null,
            CloudSyncChoice.Remote => conflict.Dependency is null || conflict.Remote is not null,
            CloudSyncChoice.KeepBoth => conflict.Dependency is null && conflict.CanKeepBoth
                && conflict.Key.Kind == CloudSyncEntityKind.Button && conflict.Local is not null && conflict.Remote is not null,
            CloudSyncChoice.RemoveLink => conflict.Dependency is not null,
            CloudSyncChoice.RestoreCommon => conflict.Dependency is not null && conflict.Baseline is not null,
            _ => false
        };
    }
}
