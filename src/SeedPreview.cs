/*
 * Positional record bundling a world seed, block radius, clip list and folder name.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Record equality compares Clips by reference, not element by element.
/// </summary>
public sealed record SeedPreview(
    long Seed,
    int RadiusBlocks,
    IReadOnlyList<SeedClip> Clips,
    string Folder
);
