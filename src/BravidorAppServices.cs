using System.IO;
using System.Text.Json;

namespace Bravidor.MinecraftServerMods;

internal static class BravidorAppServices
{
    /// <summary>
    /// Read once from preferences.json; the record's defaults stand when the file is missing.
    /// </summary>
    public static BravidorPreferences Preferences { get; } = LoadPreferences();

    private static BravidorPreferences LoadPreferences()
    {
        var path = BravidorPaths.Minecraft("preferences.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<BravidorPreferences>(File.ReadAllText(path)) ?? new() : new();
    }
}
