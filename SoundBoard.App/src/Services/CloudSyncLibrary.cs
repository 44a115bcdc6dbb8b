/*
 * Groups the playlists, a DMX library snapshot and an optional list of shared DMX states into one
 * record.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>
/// SharedDmx defaults to null, so callers may leave it out.
/// </summary>
public sealed record CloudSyncLibrary(List<Playlist> Playlists, DmxLibrarySnapshot Dmx, List<SharedDmxState>? SharedDmx = null);
