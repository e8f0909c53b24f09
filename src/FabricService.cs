using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Finds and installs the Fabric server launcher through Fabric's meta service (v2).
/// </summary>
internal sealed class FabricService
{
    private const string Api = "https://meta.fabricmc.net/v2/versions";
    private const string JarName = "fabric-server-launch.jar";
    private const string RecordName = "fabric-server-launch.build.json";
    private readonly HttpClient _http;

    public FabricService(HttpClient? http = null) => _http = http ?? new HttpClient();

    /// <summary>
    /// The newest stable loader and installer for the given game version, or for the newest
    /// stable game version when none is given.
    /// </summary>
    public async Task<FabricBuild> GetNewestStableAsync(string? gameVersion = null)
    {
        var game = string.IsNullOrWhiteSpace(gameVersion) ? await FirstStableAsync("game") : gameVersion;
        var loader = await FirstStableAsync("loader");
        var installer = await FirstStableAsync("installer", required: false);
        return new FabricBuild(game!, loader!, installer ?? "",
            installer is null ? null : $"{Api}/loader/{game}/{loader}/{installer}/server/jar");
    }

    private async Task<string?> FirstStableAsync(string list, bool required = true)
    {
        using var document = JsonDocument.Parse(await _http.GetStringAsync($"{Api}/{list}"));
        var version = document.RootElement.EnumerateArray()
            .Where(x => x.GetProperty("stable").GetBoolean())
            .Select(x => x.GetProperty("version").GetString())
            .FirstOrDefault();
        if (version is null && required) throw new InvalidOperationException($"Fabric lists no stable {list} version.");
        return version;
    }

    /// <summary>
    /// Downloads the launcher beside the installed one, moves it over, and records which build it
    /// is so that IsInstalledBuildCurrent can tell.
    /// </summary>
    public async Task<string> InstallAsync(FabricBuild build, string folder)
    {
        if (build.DownloadUrl is null) throw new InvalidOperationException($"Fabric offers no server launcher for Minecraft {build.GameVersion}.");
        var target = Path.GetFullPath(Path.Combine(folder, JarName));
        var staged = target + ".bravidor-new";
        Directory.CreateDirectory(folder);
        await using (var input = await _http.GetStreamAsync(build.DownloadUrl))
        await using (var output = File.Create(staged))
            await input.CopyToAsync(output);
        File.Move(staged, target, true);
        await File.WriteAllTextAsync(Path.Combine(folder, RecordName), JsonSerializer.Serialize(build));
        return target;
    }

    public static bool IsInstalledBuildCurrent(FabricBuild build, string folder)
    {
        var record = Path.Combine(folder, RecordName);
        return File.Exists(Path.Combine(folder, JarName)) && File.Exists(record)
            && JsonSerializer.Deserialize<FabricBuild>(File.ReadAllText(record)) == build;
    }
}
