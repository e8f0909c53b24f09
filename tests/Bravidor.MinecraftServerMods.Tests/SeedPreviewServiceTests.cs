/*
 * Runs SeedPreviewService against a paper.jar copied from the test output into a fresh runtime
 * folder. The tests check that a preview yields one clip whose structures lie within the radius,
 * repeat for the same seed and are drawn into a bitmap inside the preview folder. They also check
 * that a missing paper.jar fails with a message naming the file and folder. Finally, they check
 * that favorites survive Purge while other previews are removed.
 */
namespace Bravidor.MinecraftServerMods.Tests;

public class SeedPreviewServiceTests
{
    /// <summary>
    /// xUnit creates a new test-class instance for each test, so every test gets its own service.
    /// </summary>
    private readonly SeedPreviewService _service = new();

    /// <summary>A runtime folder holding the stand-in Paper server as paper.jar.</summary>
    private static string Runtime()
    {
        var folder = TestSupport.NewFolder();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "paper-stand-in", "paper.jar"), Path.Combine(folder, "paper.jar"));
        return folder;
    }

    [Fact]
    public async Task Generate_keeps_structures_within_the_radius_draws_the_map_and_purges_the_world()
    {
        var runtime = Runtime();

        var preview = await _service.GenerateAsync(20261215, runtime, new Progress<string>());
        // The same seed is generated twice to show that the structure results repeat exactly.
        var again = await _service.GenerateAsync(20261215, runtime, new Progress<string>());

        var clip = Assert.Single(preview.Clips);
        Assert.NotEmpty(clip.Structures);
        // Every structure lies within the preview radius, and its id contains no colon.
        Assert.All(clip.Structures, x => Assert.True(x.DistanceBlocks <= preview.RadiusBlocks && !x.Id.Contains(':')));
        Assert.Equal(clip.Structures, again.Clips[0].Structures);
        // A Windows bitmap file starts with the two bytes "BM", so this confirms the map image was
        // written as a bitmap.
        Assert.Equal("BM"u8.ToArray(), File.ReadAllBytes(clip.Image)[..2]);
        Assert.StartsWith(preview.Folder, clip.Image);
        // The generated world folder is removed once the preview has been made.
        Assert.False(Directory.Exists(Path.Combine(preview.Folder, "worlds")));
    }

    [Fact]
    public async Task Generate_without_paper_jar_fails_with_its_message()
    {
        var runtime = TestSupport.NewFolder();

        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => _service.GenerateAsync(1, runtime, new Progress<string>()));

        // The message names both paper.jar and the runtime folder that was searched.
        Assert.Contains("paper.jar", error.Message);
        Assert.Contains(runtime, error.Message);
    }

    [Fact]
    public async Task Favorite_keeps_image_and_metadata_and_purge_spares_it_but_removes_a_temporary_preview()
    {
        var runtime = Runtime();
        var temporary = await _service.GenerateAsync(-7, runtime, new Progress<string>());
        var other = await _service.GenerateAsync(8, runtime, new Progress<string>());

        var favorite = _service.Favorite(temporary);
        // Purging a favorite leaves it in place, while purging the other preview deletes its
        // folder.
        _service.Purge(favorite);
        _service.Purge(other);

        // The negative seed shows that the favorite folder is named by the seed as written, minus
        // sign included.
        Assert.Equal(Path.Combine(_service.FavoritesFolder, "-7"), favorite.Folder);
        Assert.True(File.Exists(favorite.Clips[0].Image));
        Assert.StartsWith(favorite.Folder, favorite.Clips[0].Image);
        // preview.json can be read back, and the saved image path points to the favorite's own
        // copy.
        var saved = System.Text.Json.JsonSerializer.Deserialize<SeedPreview>(File.ReadAllText(Path.Combine(favorite.Folder, "preview.json")))!;
        Assert.Equal((-7L, favorite.Clips[0].Image), (saved.Seed, saved.Clips[0].Image));
        // The temporary preview's folder is gone after Favorite, even though it was never purged
        // directly.
        Assert.False(Directory.Exists(temporary.Folder));
        Assert.False(Directory.Exists(other.Folder));
    }
}
