using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Exact seed previews: Paper generates a throw-away world for the seed and reports where the
/// important structures are. The terrain renderer is not part of this program; the clip's image is
/// a plain top-down map with spawn at the centre and a mark per structure.
/// </summary>
internal sealed class SeedPreviewService
{
    private const int PreviewRadiusBlocks = 2048;
    private const int MapPixels = 256;
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromMinutes(1);
    private static readonly string[] ImportantStructures =
    {
        "minecraft:village_plains", "minecraft:ancient_city", "minecraft:trial_chambers", "minecraft:stronghold",
        "minecraft:monument", "minecraft:mansion", "minecraft:desert_pyramid", "minecraft:jungle_pyramid",
        "minecraft:pillager_outpost", "minecraft:swamp_hut", "minecraft:igloo", "minecraft:trail_ruins",
    };
    // A console line may carry a log prefix such as "[12:00:00 INFO]: " before the reply.
    private static readonly Regex Located = new(@"The nearest (?<id>\S+) is at \[(?<x>-?\d+), ~, (?<z>-?\d+)\] \((?<distance>\d+) blocks away\)");

    private static string Root => BravidorPaths.Minecraft("SeedPreviews");

    public string FavoritesFolder => Path.Combine(Root, "Favorites");

    public async Task<SeedPreview> GenerateAsync(long seed, string runtimeFolder, IProgress<string> progress)
    {
        var jar = Path.Combine(runtimeFolder, "paper.jar");
        if (!File.Exists(jar))
            throw new FileNotFoundException($"No Paper runtime (paper.jar) was found in {runtimeFolder}. Install Paper there before generating previews.", jar);
        var folder = Path.Combine(Root, "Temp", $"{seed}-{Guid.NewGuid():N}");
        var worlds = Path.Combine(folder, "worlds");
        var config = Path.Combine(folder, "server.properties");
        Directory.CreateDirectory(folder);
        try
        {
            await File.WriteAllLinesAsync(config, new[]
            {
                $"level-seed={seed}", "server-ip=127.0.0.1", $"server-port={FreeLoopbackPort()}",
                "online-mode=false", "enable-rcon=false", "enable-query=false",
            });
            var structures = await LocateStructuresAsync(jar, runtimeFolder, config, worlds, progress);
            progress.Report("Drawing the preview map...");
            var image = Path.Combine(folder, "overworld.bmp");
            WriteMap(image, structures);
            SeedClip clip = new("Overworld", "Overworld", image, $"Important structures within {PreviewRadiusBlocks} blocks of spawn", structures);
            return new SeedPreview(seed, PreviewRadiusBlocks, new[] { clip }, folder);
        }
        catch
        {
            // The window drops a failed preview, so nothing else would ever purge its folder.
            Directory.Delete(folder, true);
            throw;
        }
    }

    private static async Task<List<SeedStructure>> LocateStructuresAsync(string jar, string runtimeFolder, string config, string worlds, IProgress<string> progress)
    {
        progress.Report("Starting the Paper preview server...");
        var start = new ProcessStartInfo("java")
        {
            WorkingDirectory = runtimeFolder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in new[] { "-jar", jar, "--nogui", "--config", config, "--universe", worlds })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Java could not be started.");
        var lines = Channel.CreateUnbounded<string>();
        process.OutputDataReceived += (_, e) => { if (e.Data is null) lines.Writer.TryComplete(); else lines.Writer.TryWrite(e.Data); };
        process.BeginOutputReadLine();
        var structures = new List<SeedStructure>();
        try
        {
            if (await NextLineAsync(lines.Reader, line => line.Contains("Done ("), StartTimeout) is null)
                throw new InvalidOperationException("The Paper preview server stopped or timed out before its world was ready.");
            foreach (var id in ImportantStructures)
            {
                progress.Report("Locating " + id + "...");
                await process.StandardInput.WriteLineAsync("locate structure " + id);
                // A reply that is not a position (the server cannot find one) skips the structure.
                var match = Located.Match(await NextLineAsync(lines.Reader, line => line.Contains(id), ReplyTimeout) ?? "");
                if (match.Success && long.Parse(match.Groups["distance"].Value) <= PreviewRadiusBlocks)
                    structures.Add(new SeedStructure(id[(id.IndexOf(':') + 1)..], int.Parse(match.Groups["x"].Value),
                        int.Parse(match.Groups["z"].Value), long.Parse(match.Groups["distance"].Value)));
            }
        }
        finally
        {
            progress.Report("Stopping the preview server and purging its temporary world...");
            await StopAsync(process);
            if (Directory.Exists(worlds)) Directory.Delete(worlds, true);
        }
        return structures;
    }

    /// <summary>The next line that is wanted, or null when the output ends or the time runs out.</summary>
    private static async Task<string?> NextLineAsync(ChannelReader<string> lines, Func<string, bool> wanted, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            await foreach (var line in lines.ReadAllAsync(cancel.Token))
                if (wanted(line)) return line;
        }
        catch (OperationCanceledException) { }
        return null;
    }

    private static async Task StopAsync(Process process)
    {
        try { await process.StandardInput.WriteLineAsync("stop"); }
        catch (IOException) { } // The server has already exited.
        using var cancel = new CancellationTokenSource(StopTimeout);
        try { await process.WaitForExitAsync(cancel.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
    }

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// A 24-bit BMP, north up: plain ground, a mark per structure and spawn at the centre.
    /// </summary>
    private static void WriteMap(string path, IEnumerable<SeedStructure> structures)
    {
        var pixels = new byte[MapPixels * MapPixels * 3];
        void Square(int x, int z, int half, byte red, byte green, byte blue)
        {
            int column = MapPixels / 2 + x * MapPixels / (2 * PreviewRadiusBlocks), row = MapPixels / 2 + z * MapPixels / (2 * PreviewRadiusBlocks);
            for (var y = Math.Max(0, row - half); y <= Math.Min(MapPixels - 1, row + half); y++)
                for (var c = Math.Max(0, column - half); c <= Math.Min(MapPixels - 1, column + half); c++)
                {
                    // BMP rows run bottom-up and each pixel is blue, green, red.
                    var i = ((MapPixels - 1 - y) * MapPixels + c) * 3;
                    (pixels[i], pixels[i + 1], pixels[i + 2]) = (blue, green, red);
                }
        }
        Square(0, 0, MapPixels / 2, 74, 122, 58);
        foreach (var structure in structures)
            Square(structure.X, structure.Z, 3, 214, 64, 52);
        Square(0, 0, 2, 255, 255, 255);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("BM"u8);
        foreach (var value in new[] { 54 + pixels.Length, 0, 54, 40, MapPixels, MapPixels })
            writer.Write(value);
        writer.Write((short)1);
        writer.Write((short)24);
        foreach (var value in new[] { 0, pixels.Length, 2835, 2835, 0, 0 })
            writer.Write(value);
        writer.Write(pixels);
    }

    /// <summary>
    /// Nothing for no preview, and never a favorite; otherwise the preview's folder is deleted.
    /// </summary>
    public void Purge(SeedPreview? preview)
    {
        if (preview is null || IsFavorite(preview) || !Directory.Exists(preview.Folder)) return;
        Directory.Delete(preview.Folder, true);
    }

    /// <summary>
    /// Keeps the preview's images and its metadata under Favorites/&lt;seed&gt; and removes the
    /// temporary folder. The returned preview points at the kept copy.
    /// </summary>
    public SeedPreview Favorite(SeedPreview preview)
    {
        if (IsFavorite(preview)) return preview;
        var folder = Path.Combine(FavoritesFolder, preview.Seed.ToString());
        Directory.CreateDirectory(folder);
        var clips = preview.Clips.Select(clip =>
        {
            var image = Path.Combine(folder, Path.GetFileName(clip.Image));
            File.Copy(clip.Image, image, true);
            return clip with { Image = image };
        }).ToList();
        var favorite = preview with { Clips = clips, Folder = folder };
        File.WriteAllText(Path.Combine(folder, "preview.json"), JsonSerializer.Serialize(favorite, new JsonSerializerOptions { WriteIndented = true }));
        Purge(preview);
        return favorite;
    }

    private bool IsFavorite(SeedPreview preview) =>
        Path.GetFullPath(preview.Folder).StartsWith(Path.GetFullPath(FavoritesFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
