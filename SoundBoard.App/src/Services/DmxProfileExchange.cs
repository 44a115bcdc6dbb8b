using System.Text.Json;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

/// <summary>Reads and writes fixture profiles as a .mbprofiles file.</summary>
public static class DmxProfileExchange
{
    public static void Export(string path, IEnumerable<DmxProfileDraft> profiles) =>
        DmxTimelineStore.Save(path, JsonSerializer.Serialize(new Document(1, profiles.Select(p => p.Copy()).ToList()), new JsonSerializerOptions { WriteIndented = true }));

    public static List<DmxProfileDraft> Parse(string json)
    {
        var document = JsonSerializer.Deserialize<Document>(json);
        if (document is not { Version: 1, Profiles.Count: > 0 }) throw new InvalidDataException(DesktopText.Get("DMX_ProfileExchangeInvalid"));
        var preview = new DmxProfilesPreview(document.Profiles);
        if (!preview.Validate()) throw new InvalidDataException(preview.Error);
        return document.Profiles;
    }

    /// <summary>
    /// Returns the copies to add: a profile whose content is already present is skipped, a taken
    /// name becomes "Name (imported 1)" and so on, and a taken id is replaced.
    /// </summary>
    public static List<DmxProfileDraft> PrepareImport(IEnumerable<DmxProfileDraft> selected, IEnumerable<DmxProfileDraft> existing)
    {
        var known = existing.ToList();
        var imported = new List<DmxProfileDraft>();
        foreach (var incoming in selected)
        {
            var definition = DmxLibraryService.ProfileDefinition(incoming);
            if (known.Any(p => DmxLibraryService.ProfileDefinition(p) == definition)) continue;
            var profile = incoming.Copy(); var baseName = profile.Name; var suffix = 1;
            while (known.Any(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase))) profile.Name = $"{baseName} (imported {suffix++})";
            if (known.Any(p => p.Id == profile.Id)) profile.Id = Guid.NewGuid();
            known.Add(profile); imported.Add(profile);
        }
        return imported;
    }

    private sealed record Document(int Version, List<DmxProfileDraft> Profiles);
}
