/*
 * Options for resolving a conflict: overwrite, merge, create new, or cancel.
 */
namespace SoundBoard.App.Models;

public enum ConflictResolution
{
    Overwrite,
    Merge,
    CreateNew,
    Cancel
}
