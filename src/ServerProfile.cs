/*
 * Describes one server's connection, RCON and world settings as an immutable record with default
 * game options.
 */
namespace Bravidor.MinecraftServerMods;

public sealed record ServerProfile(
    string Id,
    string Name,
    string Folder,
    string WorldName,
    string Address,
    int Port,
    int RconPort,
    string RconPassword,
    bool IsLocal)
{
    public string GameMode { get; init; } = "survival";
    public string WorldType { get; init; } = "Overworld";
    public string Runtime { get; init; } = "Paper";
    public string Seed { get; init; } = "";

    /// <summary>
    /// Derived from the other fields, so JSON skips it; local servers show "Local machine" in place
    /// of Address.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => $"{Name}  •  {(IsLocal ? "Local machine" : Address)}:{Port}  •  {WorldName}  •  {GameMode} / {WorldType}";
}
