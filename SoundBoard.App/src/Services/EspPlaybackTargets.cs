/*
 * Saves and loads the chosen Wi-Fi playback devices as a JSON array of id, name and IP under the
 * dmx folder.
 */
using System.IO;
using System.Text.Json;

namespace SoundBoard.App.Services;
public sealed record EspPlaybackTarget(string Id,string Name,string Ip);
public sealed class EspPlaybackTargets{
 private string root;
 public EspPlaybackTargets(string root){this.root=root;}
 private string FilePath=>Path.Combine(root,"dmx","wifi-playback.json");
 /// <summary>
 /// A missing file or a JSON null gives an empty array.
 /// </summary>
 public EspPlaybackTarget[] Load()=>File.Exists(FilePath)?JsonSerializer.Deserialize<EspPlaybackTarget[]>(File.ReadAllText(FilePath))??[]:[];
 /// <summary>
 /// Duplicate ids keep their first device, and the folder is created before writing.
 /// </summary>
 public void Save(IEnumerable<EspDmxDevice> devices){var targets=devices.DistinctBy(d=>d.Id).Select(d=>new EspPlaybackTarget(d.Id,d.Name,d.Ip)).ToArray();Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);DmxTimelineStore.Save(FilePath,JsonSerializer.Serialize(targets));}
}
