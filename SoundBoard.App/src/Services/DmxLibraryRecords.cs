/*
 * Immutable DMX library records: timeline entries, a versioned snapshot of timelines and profiles,
 * and conflicting entry pairs.
 */
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public sealed record DmxLibraryEntry(Guid Id, DmxTimelineDocument Timeline) { public DateTimeOffset? LastSavedUtc { get; init; } }
public sealed record DmxLibrarySnapshot(int Version, List<DmxLibraryEntry> Timelines, List<DmxProfileDraft> Profiles);
public sealed record DmxTimelineConflict(DmxLibraryEntry Current, DmxLibraryEntry Incoming);
