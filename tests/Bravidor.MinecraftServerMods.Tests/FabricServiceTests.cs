/*
 * Tests FabricService against a fake HTTP handler that answers each listed URL with a fixed body.
 * The game, loader and installer lists each put an unstable entry first. The tests show that the
 * newest stable entry of each list is picked and combined into the server-JAR download URL. They
 * also show that installing writes that body as the launcher, and that having no stable installer
 * leaves no URL.
 */
namespace Bravidor.MinecraftServerMods.Tests;

public class FabricServiceTests
{
    private const string Api = "https://meta.fabricmc.net/v2/versions";

    /// <summary>
    /// The installer list can be overridden. The default lists an unstable 1.1.0 before the stable
    /// 1.0.3 and 1.0.1, so 1.0.3 is expected.
    /// </summary>
    private static FabricService Service(string installers = """[{"version":"1.1.0","stable":false},{"version":"1.0.3","stable":true},{"version":"1.0.1","stable":true}]""") =>
        new(new HttpClient(new FakeHandler(new()
        {
            [$"{Api}/game"] = """[{"version":"26.1-snapshot-2","stable":false},{"version":"1.21.11","stable":true},{"version":"1.21.10","stable":true}]""",
            [$"{Api}/loader"] = """[{"version":"0.18.0-beta.1","stable":false},{"version":"0.17.3","stable":true}]""",
            [$"{Api}/installer"] = installers,
            [$"{Api}/loader/1.21.11/0.17.3/1.0.3/server/jar"] = "fabric launcher",
        })));

    [Fact]
    public async Task Newest_stable_entries_are_taken_and_a_given_game_version_is_kept()
    {
        var newest = await Service().GetNewestStableAsync();
        // 1.20.1 is not in the game list, yet it is kept as given, and only the loader and
        // installer are looked up for it.
        var given = await Service().GetNewestStableAsync("1.20.1");

        Assert.Equal(new FabricBuild("1.21.11", "0.17.3", "1.0.3", $"{Api}/loader/1.21.11/0.17.3/1.0.3/server/jar"), newest);
        Assert.Equal(new FabricBuild("1.20.1", "0.17.3", "1.0.3", $"{Api}/loader/1.20.1/0.17.3/1.0.3/server/jar"), given);
    }

    [Fact]
    public async Task Install_writes_the_launcher_and_only_that_build_is_current()
    {
        var folder = TestSupport.NewFolder();
        var service = Service();
        var build = await service.GetNewestStableAsync();
        // Before the install, even the newest build does not count as current.
        Assert.False(FabricService.IsInstalledBuildCurrent(build, folder));

        var path = await service.InstallAsync(build, folder);

        Assert.Equal(Path.Combine(folder, "fabric-server-launch.jar"), path);
        Assert.Equal("fabric launcher", File.ReadAllText(path));
        Assert.True(FabricService.IsInstalledBuildCurrent(build, folder));
        // Changing only the loader version is enough to make the installed build not current.
        Assert.False(FabricService.IsInstalledBuildCurrent(build with { LoaderVersion = "0.17.2" }, folder));
    }

    [Fact]
    public async Task Without_a_stable_installer_there_is_no_download_and_install_refuses()
    {
        var service = Service("""[{"version":"1.1.0","stable":false}]""");
        var build = await service.GetNewestStableAsync();

        // With no stable installer there is no download URL, and InstallAsync throws
        // InvalidOperationException instead of downloading.
        Assert.Null(build.DownloadUrl);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstallAsync(build, TestSupport.NewFolder()));
    }
}
