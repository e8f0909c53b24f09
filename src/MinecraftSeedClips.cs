using System.Collections.Generic;

namespace Bravidor.MinecraftServerMods;

/// <summary>One structure pinned in a seed-clip recipe.</summary>
public sealed record SeedStructure(string Id, int X, int Z, long DistanceBlocks);

/// <summary>One structure cluster from a reference seed.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Dimension">Dimension the cluster lies in.</param>
/// <param name="Image">Thumbnail image name.</param>
/// <param name="Description">One-line description of the clip.</param>
/// <param name="Structures">Pinned structures.</param>
public sealed record SeedClip(string Name, string Dimension, string Image, string Description,
    IReadOnlyList<SeedStructure> Structures);
