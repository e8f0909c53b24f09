using System;
using System.IO;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Where the app keeps its files: a BRAVIDOR folder under the user's local application data.
/// </summary>
internal static class BravidorPaths
{
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVIDOR");

    public static string Minecraft(string name) => Path.Combine(Root, "Minecraft", name);

    public static string Backups => Path.Combine(Root, "Backups");

    public static string MinecraftServers => Path.GetFullPath(Environment.ExpandEnvironmentVariables(BravidorAppServices.Preferences.ServerRoot));
}
