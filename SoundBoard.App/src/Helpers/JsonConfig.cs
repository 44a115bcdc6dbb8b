using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoundBoard.App.Helpers;

/// <summary>The format of the program's own JSON files (settings, playlists): C# property names, enums as text.</summary>
public static class JsonConfig
{
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        // AppSettings keeps NaN for a window position never set.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };
}
