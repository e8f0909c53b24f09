/*
 * Groups a primary server profile with its world profiles as one selectable entry, builds a
 * one-line summary, and keeps an online flag whose changes notify listeners of both the flag and
 * the status text derived from it.
 */
namespace Bravidor.MinecraftServerMods;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

public sealed class ServerChoice : INotifyPropertyChanged
{
    private bool _isOnline;

    public ServerChoice(string key, ServerProfile primary, IReadOnlyList<ServerProfile> worlds)
    {
        Key = key;
        Primary = primary;
        Worlds = worlds;
    }
    public string Key { get; }
    public ServerProfile Primary { get; }
    public IReadOnlyList<ServerProfile> Worlds { get; }
    /// <summary>
    /// Shows "Local machine" in place of the address for local profiles and pluralizes the count,
    /// so one world gives "1 world: A" and three give "3 worlds: A, B, C".
    /// </summary>
    public string Display
    {
        get
        {
            var dest = Primary.IsLocal
                ? "Local machine"
                : Primary.Address;

            return
                $"{Primary.Name}  •  {dest}:{Primary.Port}  •  " +
                $"{Worlds.Count} world{(Worlds.Count == 1 ? "" : "s")}: " +
                $"{string.Join(", ", Worlds.Select(x => x.WorldName))}";
        }
    }
    public bool IsOnline
    {
        get => _isOnline;
        // Unchanged values raise no events; a real change also announces Status, since Status is
        // computed from IsOnline.
        set
        {
            if (_isOnline == value)
                return;

            _isOnline = value;

            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(IsOnline)));

            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(Status)));
        }
    }
    public string Status
    {
        get
        {
            if (!IsOnline)
                return "OFFLINE";

            return "ONLINE";
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
