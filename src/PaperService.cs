using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Finds and installs Paper builds through PaperMC's download service (v3).
/// </summary>
internal sealed class PaperService
{
    private const string Api = "https://fill.papermc.io/v3/projects/paper";
    private readonly HttpClient _http;

    public PaperService(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        // The service refuses requests whose User-Agent does not name the app and a contact.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BRAVIDOR-MC-Server-GUI/1.0 (+https://github.com/BRAVIDOR)");
    }

    /// <summary>
    /// The newest STABLE build of the newest version that has one. Versions with only ALPHA or
    /// BETA builds are passed over.
    /// </summary>
    public async Task<PaperBuild> GetNewestSupportedStableAsync()
    {
        using var project = JsonDocument.Parse(await _http.GetStringAsync(Api));
        var versions = project.RootElement.GetProperty("versions").EnumerateObject()
            .SelectMany(group => group.Value.EnumerateArray().Select(x => x.GetString()!)).ToList();
        foreach (var version in versions)
        {
            using var builds = JsonDocument.Parse(await _http.GetStringAsync($"{Api}/versions/{version}/builds"));
            foreach (var build in builds.RootElement.EnumerateArray())
            {
                if (build.GetProperty("channel").GetString() != "STABLE") continue;
                var download = build.GetProperty("downloads").GetProperty("server:default");
                return new PaperBuild(version, build.GetProperty("id").GetInt32(), download.GetProperty("url").GetString()!,
                    download.GetProperty("checksums").GetProperty("sha256").GetString()!);
            }
        }
        throw new InvalidOperationException("PaperMC lists no stable Paper build.");
    }

    /// <summary>
    /// Downloads the build beside paper.jar and moves it over only when its SHA-256 matches, so a
    /// bad download leaves the installed jar as it was.
    /// </summary>
    public async Task<string> InstallAsync(PaperBuild build, string folder)
    {
        var target = Path.GetFullPath(Path.Combine(folder, "paper.jar"));
        var staged = target + ".bravidor-new";
        Directory.CreateDirectory(folder);
        await using (var input = await _http.GetStreamAsync(build.DownloadUrl))
        await using (var output = File.Create(staged))
            await input.CopyToAsync(output);
        if (!Sha256Matches(staged, build))
        {
            File.Delete(staged);
            throw new InvalidDataException($"The downloaded Paper {build.Version} build {build.Build} failed its SHA-256 check. Nothing was replaced.");
        }
        File.Move(staged, target, true);
        return target;
    }

    public static bool IsInstalledBuildCurrent(PaperBuild build, string folder)
    {
        var jar = Path.Combine(folder, "paper.jar");
        return File.Exists(jar) && Sha256Matches(jar, build);
    }

    private static bool Sha256Matches(string path, PaperBuild build)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(build.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
