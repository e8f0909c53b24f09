using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// The registered servers, one profile per world, kept as a JSON list in server-profiles.json.
/// </summary>
internal static class ServerProfileStore
{
    private static string StorePath => BravidorPaths.Minecraft("server-profiles.json");

    public static List<ServerProfile> Load() =>
        File.Exists(StorePath) ? JsonSerializer.Deserialize<List<ServerProfile>>(File.ReadAllText(StorePath)) ?? new() : new();

    public static void Save(IEnumerable<ServerProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // Writing a sibling file and moving it over the store never leaves a half-written list.
        var staged = StorePath + ".bravidor-new";
        File.WriteAllText(staged, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(staged, StorePath, true);
    }

    /// <summary>
    /// One key per server endpoint. All worlds of a server share it, because they share one
    /// folder, port and server.properties.
    /// </summary>
    public static string ServerKey(ServerProfile profile) => $"{profile.Address}:{profile.Port}:{profile.Folder}";

    /// <summary>
    /// Adds or replaces the profile of the options' world. A world added to an existing endpoint
    /// keeps that endpoint's name and RCON password.
    /// </summary>
    public static ServerProfile Upsert(ServerSetupOptions options)
    {
        var profiles = Load();
        var folder = Path.GetFullPath(options.Folder);
        var id = $"localhost:{options.Port}:{folder.ToLowerInvariant()}:{options.WorldName.ToLowerInvariant()}";
        var key = $"localhost:{options.Port}:{folder}";
        var endpoint = profiles.FirstOrDefault(x => ServerKey(x).Equals(key, StringComparison.OrdinalIgnoreCase));
        var index = profiles.FindIndex(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        var profile = new ServerProfile(id, endpoint?.Name ?? Path.GetFileName(folder), folder, options.WorldName, "localhost", options.Port,
            Math.Min(65535, options.Port + 10), endpoint?.RconPassword ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), true)
        { GameMode = options.GameMode, Seed = options.Seed, Runtime = options.Runtime };
        if (index >= 0)
        {
            profile = profile with { WorldType = profiles[index].WorldType };
            profiles[index] = profile;
        }
        else
            profiles.Add(profile);
        Save(profiles);
        return profile;
    }
}
