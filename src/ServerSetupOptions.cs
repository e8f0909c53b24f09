/*
 * Holds every setting for preparing a server as one immutable value: target folder, world
 * generation, gameplay rules, network and memory limits, whitelist flags, EULA acceptance and
 * approved players, with only the last two parameters optional.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Record equality compares ApprovedPlayers by reference, so two instances with separately built
/// but identical lists are unequal. Callers that omit the final two arguments get
/// ReplaceExistingWorld false and Runtime "Paper".
/// </summary>
public sealed record ServerSetupOptions(
    string Folder,
    string Motd,
    string WorldName,
    string Seed,
    string LevelType,
    string GeneratorSettings,
    string GameMode,
    string Difficulty,
    int MaxPlayers,
    int Port,
    string ServerIp,
    int MinMemory,
    int MaxMemory,
    int ViewDistance,
    int SimulationDistance,
    int SpawnProtection,
    bool OnlineMode,
    bool Whitelist,
    bool EnforceWhitelist,
    bool ForceGameMode,
    bool AllowFlight,
    bool Hardcore,
    bool GenerateStructures,
    bool LogIps,
    bool AcceptedEula,
    IReadOnlyList<string> ApprovedPlayers,
    bool ReplaceExistingWorld = false,
    string Runtime = "Paper");
