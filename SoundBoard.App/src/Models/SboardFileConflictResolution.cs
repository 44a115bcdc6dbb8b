namespace SoundBoard.App.Models;

public enum SboardFileConflictResolution
{
    /// <summary>Sostituisci il file esistente nella libreria con quello dal file .sboard.</summary>
    Replace,
    /// <summary>Salta questo file .sboard e mantieni quello esistente nella libreria.</summary>
    Skip,
    /// <summary>
    /// KeepBoth keeps the library file and adds the imported one beside it; Cancel stops the whole
    /// import.
    /// </summary>
    KeepBoth,
    Cancel
}
