namespace Bravidor.MinecraftServerMods;

/// <summary>
/// One available Paper build, as fetched from PaperMC's v3 API.
/// </summary>
internal sealed record PaperBuild(
    string Version,     // e.g. "1.21.11"
    int Build,          // e.g. 58
    string DownloadUrl, // direct URL the client downloads from
    string Sha256       // checksums.sha256, for verifying the download
);
