/*
 * Records describing a cloud sync merge: each conflict pairs one key with baseline, local and
 * remote versions plus optional context, dependency and adoption details, and a merge result
 * gathers merged entities, deleted keys and open conflicts.
 */
using SoundBoard.Auth;
using System.Collections.Generic;

namespace SoundBoard.App.Services;

public sealed record CloudSyncConflict(
    CloudSyncEntityKey Key,
    CloudSyncEntity Baseline,
    CloudSyncEntity Local,
    CloudSyncEntity Remote
)
{
    public CloudSyncConflictContext? LocalContext { get; init; }
    public CloudSyncConflictContext? RemoteContext { get; init; }
    public CloudSyncDependency? Dependency { get; init; }
    public bool RemoteOnly { get; init; }
    public SharedCopyAdoption? Adoption { get; init; }
    /// <summary>
    /// Defaults to true, so a conflict offers keeping both unless an initializer sets false.
    /// </summary>
    public bool CanKeepBoth { get; init; } = true;
    public bool ConfirmLocalDeletion { get; init; }
}

public sealed record CloudSyncDependency(
    IReadOnlyList<string> Buttons,
    string? LinkProperty
);

public sealed record SharedCopyAdoption(
    string PlaylistName,
    string OwnerEmail,
    bool ProvenanceMatches
);

public sealed record CloudSyncMergeResult(
    IReadOnlyList<CloudSyncEntity> Entities,
    IReadOnlyList<CloudSyncEntityKey> Deleted,
    IReadOnlyList<CloudSyncConflict> Conflicts
)
{
    /// <summary>
    /// Any single unresolved conflict blocks committing the merge.
    /// </summary>
    public bool CanCommit => Conflicts.Count == 0;
}

public sealed record CloudSyncConflictContext(
    string? PlaylistName,
    string? PreviewPath
);
