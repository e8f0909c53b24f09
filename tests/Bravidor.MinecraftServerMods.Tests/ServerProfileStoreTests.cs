/*
 * Tests how ServerProfileStore.Upsert builds profile ids, shares one RCON password per endpoint
 * and keeps per-world fields. They also test that Save and Load round-trip profiles and that Load
 * fills defaults. Load and Save take no path, so both tests work through one shared store file.
 */
namespace Bravidor.MinecraftServerMods.Tests;

public class ServerProfileStoreTests
{
    /// <summary>
    /// Only the folder, world name and game port vary; the fixed game mode "creative", seed "42"
    /// and runtime "Fabric" are what the first asserts expect.
    /// </summary>
    private static ServerSetupOptions Options(string folder, string world, int port) =>
        new(folder, "A test server", world, "42", "minecraft:normal", "{}", "creative", "easy", 20, port, "", 4, 4, 10, 10, 16,
            true, false, false, false, false, false, true, true, true, Array.Empty<string>(), false, "Fabric");

    [Fact]
    public void Upsert_registers_a_server_and_adds_later_worlds_to_the_same_endpoint()
    {
        var folder = Path.Combine(TestSupport.NewFolder(), "Survival");

        var first = ServerProfileStore.Upsert(Options(folder, "world", 25565));

        // The id joins address, port, lower-cased folder and world name, so a second world in the
        // same folder gets a distinct id.
        Assert.Equal($"localhost:25565:{folder.ToLowerInvariant()}:world", first.Id);
        Assert.Equal(("Survival", folder, "localhost", true), (first.Name, first.Folder, first.Address, first.IsLocal));
        // The RCON port is the game port plus 10 (25565 gives 25575), and the name comes from the
        // folder's last segment.
        Assert.Equal((25575, "creative", "42", "Fabric"), (first.RconPort, first.GameMode, first.Seed, first.Runtime));
        Assert.False(string.IsNullOrEmpty(first.RconPassword));

        // The editor renames the server and sets a world type; a second world keeps the name, the
        // world type stays with its own world when that world is saved again.
        ServerProfileStore.Save(ServerProfileStore.Load().Select(x => x.Id == first.Id ? x with { Name = "Friends", WorldType = "Nether" } : x));
        var second = ServerProfileStore.Upsert(Options(folder, "Skyblock", 25565));
        // Upserting "world" again replaces its game mode but keeps the WorldType set through Save,
        // while the new Skyblock world gets the default "Overworld".
        var again = ServerProfileStore.Upsert(Options(folder, "world", 25565) with { GameMode = "survival" });

        Assert.Equal(ServerProfileStore.ServerKey(first), ServerProfileStore.ServerKey(second));
        Assert.Equal((first.RconPassword, "Friends"), (second.RconPassword, second.Name));
        Assert.Equal(("survival", "Nether", "Overworld"), (again.GameMode, again.WorldType, second.WorldType));
        // Two profiles, not three, because the repeated world is updated in place.
        Assert.Equal(2, ServerProfileStore.Load().Count(x => x.Folder == folder));

        // Another port is another endpoint with its own secret; its RCON port is capped at 65535.
        var other = ServerProfileStore.Upsert(Options(folder, "world", 65530));
        // 65530 plus 10 would be 65540, past the port range, so the RCON port is capped.
        Assert.Equal(65535, other.RconPort);
        Assert.NotEqual(first.RconPassword, other.RconPassword);
    }

    [Fact]
    public void Save_then_load_keeps_profiles_and_load_fills_omitted_fields_with_defaults()
    {
        var path = BravidorPaths.Minecraft("server-profiles.json");
        var saved = new ServerProfile("id", "Name", "/srv/a", "world", "localhost", 25565, 25575, "secret", true)
            { GameMode = "hardcore", WorldType = "End", Runtime = "Fabric", Seed = "7" };

        ServerProfileStore.Save([saved]);
        Assert.Equal([saved], ServerProfileStore.Load());

        // GameMode, WorldType, Runtime and Seed are left out so that Load must supply its
        // defaults.
        File.WriteAllText(path, """[{"Id":"b","Name":"B","Folder":"/srv/b","WorldName":"w","Address":"localhost","Port":1,"RconPort":11,"RconPassword":"p","IsLocal":true}]""");
        var loaded = Assert.Single(ServerProfileStore.Load());
        Assert.Equal(("survival", "Overworld", "Paper", ""), (loaded.GameMode, loaded.WorldType, loaded.Runtime, loaded.Seed));
    }
}
