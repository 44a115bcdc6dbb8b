/*
 * Exports playlists to a .sboard file and imports one, optionally reporting progress. On import,
 * an optional callback receives each file conflict and returns a decision for it.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

public interface ISboardService
{
    Task ExportAsync(string outputFilePath, IEnumerable<Playlist> playlists, IProgress<SboardProgress>? progress = null);
    Task<SboardImportResult> ImportAsync(
        string inputFilePath,
        IProgress<SboardProgress>? progress = null,
        Func<SboardFileConflict, SboardFileConflictDecision>? fileConflictResolver = null);
}
