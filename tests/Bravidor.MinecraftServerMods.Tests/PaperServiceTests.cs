/*
 * Tests PaperService against a fake HTTP handler whose newest versions have only ALPHA or BETA
 * builds, so the newest usable build is 58 of 1.21.11. The jar body and its lower-case SHA-256 are
 * known in advance. This lets the tests check that installing writes paper.jar and that the build
 * stays current only while the file still hashes to the expected value. They also check that a
 * checksum mismatch is refused without touching the existing jar.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bravidor.MinecraftServerMods.Tests;

public class PaperServiceTests
{
    private const string Api = "https://fill.papermc.io/v3/projects/paper";
    private const string JarUrl = "https://downloads.test/paper-1.21.11-58.jar";
    private const string Jar = "paper 1.21.11 build 58";
    /// <summary>
    /// Lower-case hex of the SHA-256 of the UTF-8 jar text, in the same form that is written into
    /// the build entry.
    /// </summary>
    private static readonly string JarSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Jar))).ToLowerInvariant();

    /// <summary>
    /// Builds one JSON build entry. Unless given, its download points to another URL with checksum
    /// "00", so only build 58 carries the real jar and hash. Doubled braces are literal braces in
    /// the interpolated string.
    /// </summary>
    private static string Build(int id, string channel, string url = "https://downloads.test/other.jar", string sha256 = "00") =>
        $"{{\"id\":{id},\"channel\":\"{channel}\",\"downloads\":{{\"server:default\":{{\"url\":\"{url}\",\"checksums\":{{\"sha256\":\"{sha256}\"}}}}}}}}";

    /// <summary>
    /// 26.1.1 and 26.1 have no STABLE build. 1.21.11 lists BETA 60 ahead of STABLE 58 and 57, so
    /// the first STABLE entry, 58, is expected.
    /// </summary>
    private static PaperService Service() => new(new HttpClient(new FakeHandler(new()
    {
        [Api] = """{"project":{"id":"paper"},"versions":{"26.1":["26.1.1","26.1"],"1.21":["1.21.11","1.21.10"]}}""",
        [$"{Api}/versions/26.1.1/builds"] = $"[{Build(9, "ALPHA")}]",
        [$"{Api}/versions/26.1/builds"] = $"[{Build(4, "BETA")},{Build(3, "ALPHA")}]",
        [$"{Api}/versions/1.21.11/builds"] = $"[{Build(60, "BETA")},{Build(58, "STABLE", JarUrl, JarSha256)},{Build(57, "STABLE")}]",
        [$"{Api}/versions/1.21.10/builds"] = $"[{Build(12, "STABLE")}]",
        [JarUrl] = Jar,
    })));

    [Fact]
    public async Task Newest_stable_build_is_taken_over_newer_versions_that_have_only_alpha_or_beta_builds()
    {
        var build = await Service().GetNewestSupportedStableAsync();

        Assert.Equal(new PaperBuild("1.21.11", 58, JarUrl, JarSha256), build);
    }

    [Fact]
    public async Task Install_verifies_the_checksum_and_the_installed_build_is_current_while_the_jar_is_unchanged()
    {
        var folder = TestSupport.NewFolder();
        var service = Service();
        var build = await service.GetNewestSupportedStableAsync();

        var path = await service.InstallAsync(build, folder);

        Assert.Equal(Path.Combine(folder, "paper.jar"), path);
        Assert.Equal(Jar, File.ReadAllText(path));
        // The hash comparison ignores case, so an upper-case expected value still matches.
        Assert.True(PaperService.IsInstalledBuildCurrent(build with { Sha256 = JarSha256.ToUpperInvariant() }, folder));
        Assert.False(PaperService.IsInstalledBuildCurrent(build with { Sha256 = "00" }, folder));
        // Appending to the file changes its hash, so the check reflects the file's current
        // contents.
        File.AppendAllText(path, "changed");
        Assert.False(PaperService.IsInstalledBuildCurrent(build, folder));
    }

    [Fact]
    public async Task A_download_with_the_wrong_checksum_is_refused_and_the_old_jar_stays()
    {
        var folder = TestSupport.NewFolder();
        File.WriteAllText(Path.Combine(folder, "paper.jar"), "old jar");
        // The expected hash has its first two digits replaced by "ab", so the downloaded bytes no
        // longer match it.
        var build = new PaperBuild("1.21.11", 58, JarUrl, "ab" + JarSha256[2..]);

        await Assert.ThrowsAsync<InvalidDataException>(() => Service().InstallAsync(build, folder));

        Assert.Equal("old jar", File.ReadAllText(Path.Combine(folder, "paper.jar")));
        // Afterwards the folder holds only paper.jar, so no partial download is left beside it.
        Assert.Equal(["paper.jar"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}
