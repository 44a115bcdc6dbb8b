/*
 * Repairs a merged set of sync entities so that button references to timelines and playlists
 * resolve either to an entity in the set or to a listed external resource. Each pass scans all
 * buttons for dangling links, takes the first missing key, and awaits the caller's choice on a
 * conflict holding its baseline, local and remote versions plus the buttons pointing at it.
 * RemoveLink nulls that property in each affected button; the other choices copy the chosen
 * version in. A playlist also brings along its buttons from the same source. The loop rescans
 * after every change and returns only when no dangling link remains.
 */
using SoundBoard.App.Models;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoundBoard.App.Services;

public static class CloudSyncDependencies
{
    public static async Task ResolveAsync(IDictionary<CloudSyncEntityKey,CloudSyncEntity> entities, IReadOnlyList<CloudSyncEntity> baseline, IReadOnlyList<CloudSyncEntity> local,
        IReadOnlyList<CloudSyncEntity> remote, Func<CloudSyncConflict,Task<CloudSyncChoice>> resolve, CancellationToken cancellationToken=default, IReadOnlySet<CloudSyncEntityKey>? externalResources=null)
    {
        while(true){
            cancellationToken.ThrowIfCancellationRequested();
            // A link dangles only if its key is missing from the entities and not in
            // externalResources; when externalResources is null, no key counts as external.
            var links=entities.Values.Where(e=>e.Key.Kind==CloudSyncEntityKind.Button).SelectMany(Links).Where(link=>!entities.ContainsKey(link.Key)&&externalResources?.Contains(link.Key)!=true).ToList();
            if(links.Count==0)return;
            // All links to the same missing key are grouped, so one choice settles every button
            // that references it.
            var first=links[0];var affected=links.Where(m=>m.Key==first.Key).ToList();
            var conflict=new CloudSyncConflict(first.Key,baseline?.FirstOrDefault(e=>e.Key==first.Key),
                local.FirstOrDefault(e=>e.Key==first.Key),remote.FirstOrDefault(e=>e.Key==first.Key)){
                Dependency=new CloudSyncDependency(affected.Select(a=>CloudSyncLibraryProjection.Describe(a.Button)).ToList(),first.Property)};
            var choice=await resolve(conflict);
            if(choice==CloudSyncChoice.Cancel)throw new OperationCanceledException(DesktopText.Get("UI_Dependency_resolution_cancelled_67c306d8"));
            if(choice==CloudSyncChoice.RemoveLink){
                // The raw payload is parsed into a mutable node, the property under "Button" is
                // set to JSON null, and the payload is reserialized into a copy of the record.
                foreach(var link in affected){var root=JsonNode.Parse(link.Button.Payload.GetRawText())!;root["Button"]![link.Property]=null;
                    entities[link.Button.Key]=link.Button with{Payload=JsonSerializer.SerializeToElement(root)};} continue;
            }
            // Any choice not handled here throws.
            IReadOnlyList<CloudSyncEntity>? source=choice switch{CloudSyncChoice.Local=>local,CloudSyncChoice.Remote=>remote,
                CloudSyncChoice.RestoreCommon=>baseline,_=>throw new InvalidOperationException(DesktopText.Get("UI_Choose_a_dependency_version_or_dc4a9f59"))};
            // This also throws when the chosen list is null (baseline may be null) or has no
            // version of the key.
            var restored=source?.FirstOrDefault(e=>e.Key==first.Key)??throw new InvalidOperationException(DesktopText.Get("UI_This_dependency_version_is_not_de3709b4"));
            entities[restored.Key]=restored;
            if(restored.Key.Kind==CloudSyncEntityKind.Playlist){
                // Existing entries are not overwritten. Added buttons may carry their own links,
                // and the next pass checks them.
                foreach(var entry in source!.Where(e=>e.Key.Kind==CloudSyncEntityKind.Button
                    &&e.Payload.GetProperty("PlaylistId").GetGuid()==restored.Key.Id).Where(e=>!entities.ContainsKey(e.Key))) entities[entry.Key]=entry; }
        }
    }
    private sealed record Link(CloudSyncEntityKey Key,string Property,CloudSyncEntity Button);
    /// <summary>
    /// Each button yields at most two links. The timeline link is yielded whenever an id is set.
    /// The playlist link is yielded only for a PlaylistButton with a target id.
    /// </summary>
    private static IEnumerable<Link> Links(CloudSyncEntity entity)
    {
        var button=JsonSerializer.Deserialize<MediaButton>(entity.Payload.GetProperty("Button"))!;
        if(button.DmxTimelineId is {} timeline) yield return new(new(CloudSyncEntityKind.Timeline,timeline),nameof(MediaButton.DmxTimelineId),entity);
        if(button.ButtonType==MediaButtonType.PlaylistButton&&button.TargetPlaylistId is {} playlist)
            yield return new(new(CloudSyncEntityKind.Playlist,playlist),nameof(MediaButton.TargetPlaylistId),entity);
    }
}
