/*
 * Defines sync identity as kind plus Guid, paired with a JSON payload.
 */
namespace SoundBoard.App.Services;

using System.Text.Json;

public readonly record struct CloudSyncEntityKey(CloudSyncEntityKind Kind, Guid Id);
public sealed record CloudSyncEntity(CloudSyncEntityKey Key, JsonElement Payload);
