namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Represents a Fabric installer/loader build.
/// </summary>
/// <param name="GameVersion">The Minecraft game version</param>
/// <param name="LoaderVersion">The Fabric loader version</param>
/// <param name="InstallerVersion">The Fabric installer version</param>
/// <param name="DownloadUrl">
/// Download URL for the installer, or <see langword="null"/> if there is none.
/// </param>
internal sealed record FabricBuild(
  string GameVersion,
  string LoaderVersion,
  string InstallerVersion,
  string? DownloadUrl
);
