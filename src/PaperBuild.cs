namespace Bravidor.MinecraftServerMods;

/// <summary>
/// 一個可用的 Paper build 資訊。從 PaperMC 的 v3 API 撈回來。
/// </summary>
internal sealed record PaperBuild(
    string Version,     // e.g. "1.21.11"
    int Build,          // e.g. 58
    string DownloadUrl, // client 端下載使用的直連 URL
    string Sha256       // checksums.sha256 — 供下載後驗證
);
