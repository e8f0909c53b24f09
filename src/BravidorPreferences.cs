namespace Bravidor.MinecraftServerMods;

/// <summary>
/// App preferences.
/// </summary>
/// <param name="CloseToTray">If true, closing the main window hides to the notification tray instead of exiting.</param>
/// <param name="ServerRoot">Folder that contains one sub-folder per Minecraft server.</param>
/// <param name="FinishedModsRoot">Central folder where completed/finished mod JARs are kept.</param>
internal sealed record BravidorPreferences(
  bool CloseToTray = true,
  string ServerRoot = "C:\\Minecraft Server\\Servers",
  string FinishedModsRoot = "C:\\Minecraft Server\\Finished Mods");
