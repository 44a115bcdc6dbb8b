/*
 * Holds an immutable pairing of a sync entity key with an operation Guid, compared by value.
 */
using Microsoft.Extensions.Logging;
using SoundBoard.App.Models;
using System.Collections.Concurrent;
using System.Text.Json;

namespace SoundBoard.App.Services;

public sealed record CloudDeletionIntent(CloudSyncEntityKey Key, Guid OperationId);
