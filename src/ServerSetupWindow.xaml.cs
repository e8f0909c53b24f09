/*
 * Edits a Minecraft server's setup in a dialog. The constructor copies an existing
 * ServerSetupOptions into the controls, and the helper buttons open child windows or detect
 * network addresses. Save_Click validates every field and builds a new ServerSetupOptions into
 * Options. The window runs either as a modal dialog, where DialogResult reports save or cancel, or
 * hosted inside another window after DetachForHosting, where the saved and canceled callbacks take
 * the place of DialogResult. Save also checks the stored server profiles and the install folder on
 * disk to decide whether a world is added, replaced or renamed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace Bravidor.MinecraftServerMods;

public partial class ServerSetupWindow : DarkTemplateWindow
{
    /// <summary>
    /// Working copy of the approved players, deduplicated case-insensitively at construction.
    /// ManagePlayers_Click replaces its contents in place, and Save_Click copies it into the
    /// options.
    /// </summary>
    private readonly List<string> _approvedPlayers;
    /// <summary>
    /// Port from the incoming options. Save_Click compares against it so that a changed port asks
    /// for confirmation as a separate server endpoint.
    /// </summary>
    private readonly int _originalPort;
    /// <summary>
    /// Set by DetachForHosting. It makes Cancel and Save invoke the stored callbacks instead of
    /// setting DialogResult, and it changes how owner windows are chosen.
    /// </summary>
    private bool _hosted;
    private Action<ServerSetupOptions> _hostedSaved;
    private Action _hostedCanceled;

    public ServerSetupOptions Options { get; private set; }

    public ServerSetupWindow(ServerSetupOptions current)
    {
        InitializeComponent();
        RuntimeBox.ItemsSource = new[] { "Fabric", "Paper" };
        // Any runtime other than Fabric, compared case-insensitively, selects Paper: "fabric"
        // selects Fabric, while "Forge" selects Paper.
        RuntimeBox.SelectedItem = string.Equals(current.Runtime, "Fabric", StringComparison.OrdinalIgnoreCase) ? "Fabric" : "Paper";
        GameModeBox.ItemsSource = new[] { "survival", "creative", "adventure", "spectator" };
        DifficultyBox.ItemsSource = new[] { "peaceful", "easy", "normal", "hard" };
        LevelTypeBox.ItemsSource = new[] { "minecraft:normal", "minecraft:flat", "minecraft:large_biomes", "minecraft:amplified", "minecraft:single_biome_surface" };
        _approvedPlayers = current.ApprovedPlayers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _originalPort = current.Port;
        FolderBox.Text = current.Folder;
        MotdBox.Text = current.Motd;
        WorldNameBox.Text = current.WorldName;
        SeedBox.Text = current.Seed;
        // A value that is not in the list leaves the combo box with no selection, and Save_Click
        // then falls back to its defaults.
        LevelTypeBox.SelectedItem = current.LevelType;
        GeneratorSettingsBox.Text = current.GeneratorSettings;
        GameModeBox.SelectedItem = current.GameMode;
        DifficultyBox.SelectedItem = current.Difficulty;
        MaxPlayersBox.Text = current.MaxPlayers.ToString();
        PortBox.Text = current.Port.ToString();
        ServerIpBox.Text = current.ServerIp;
        MinMemoryBox.Text = current.MinMemory.ToString();
        MaxMemoryBox.Text = current.MaxMemory.ToString();
        ViewDistanceBox.Text = current.ViewDistance.ToString();
        SimulationDistanceBox.Text = current.SimulationDistance.ToString();
        SpawnProtectionBox.Text = current.SpawnProtection.ToString();
        OnlineModeBox.IsChecked = current.OnlineMode;
        // One checkbox stands for both whitelist flags, so it starts checked if either flag is
        // set.
        WhitelistBox.IsChecked = current.Whitelist || current.EnforceWhitelist;
        ForceGameModeBox.IsChecked = current.ForceGameMode;
        AllowFlightBox.IsChecked = current.AllowFlight;
        HardcoreBox.IsChecked = current.Hardcore;
        StructuresBox.IsChecked = current.GenerateStructures;
        LogIpsBox.IsChecked = current.LogIps;
        EulaBox.IsChecked = current.AcceptedEula;
    }

    /// <summary>
    /// Moves the window's content out so another window can display it. Results then go through the
    /// two callbacks instead of DialogResult. Throws if Content is not a UIElement.
    /// </summary>
    public UIElement DetachForHosting(Action<ServerSetupOptions> saved, Action canceled)
    {
        _hosted = true;
        _hostedSaved = saved;
        _hostedCanceled = canceled;
        if (Content is not UIElement content)
            throw new InvalidOperationException("Server settings content is unavailable.");
        // Content is cleared first because a WPF element can have only one logical parent, so the
        // caller can place it elsewhere.
        Content = null;
        return content;
    }

    /// <summary>
    /// When hosted, this window is not on screen, so child dialogs are owned by whichever
    /// application window is active, falling back to this window if none is.
    /// </summary>
    private Window ActiveOwner()
    {
        if (!_hosted)
            return this;
        return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
    }

    private Window OwnerFor(object sender)
    {
        // Prefers the window that actually contains the clicked control, which in hosted mode is
        // the host window.
        if (sender is DependencyObject element && Window.GetWindow(element) is Window window)
            return window;
        return ActiveOwner();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_hosted)
        {
            _hostedCanceled?.Invoke();
            return;
        }
        DialogResult = false;
    }

    /// <summary>
    /// Uses the Windows Forms folder picker, starting from the current folder text. A canceled
    /// picker leaves the box unchanged.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the Minecraft server install folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = FolderBox.Text
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            FolderBox.Text = dialog.SelectedPath;
    }

    private void ViewEula_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the default handler instead of trying to
        // run it as an executable.
        Process.Start(new ProcessStartInfo("https://aka.ms/MinecraftEULA") { UseShellExecute = true });
    }

    private void ManagePlayers_Click(object sender, RoutedEventArgs e)
    {
        // The child window gets the current list and the trimmed folder. The list here changes
        // only if that dialog returns true.
        var window = new ApprovedPlayersWindow(_approvedPlayers, FolderBox.Text.Trim()) { Owner = OwnerFor(sender) };
        if (window.ShowDialog() == true)
        {
            // Clear and AddRange keep the same list instance, which the readonly field requires.
            _approvedPlayers.Clear();
            _approvedPlayers.AddRange(window.Players);
            // Having any approved players forces the whitelist on. An empty list leaves the
            // checkbox as it was and never turns it off.
            WhitelistBox.IsChecked = _approvedPlayers.Count > 0 || WhitelistBox.IsChecked == true;
        }
    }

    private void GeneratorGuidance_Click(object sender, RoutedEventArgs e)
    {
        var window = new GeneratorGuidanceWindow(GeneratorSettingsBox.Text) { Owner = OwnerFor(sender) };
        if (window.ShowDialog() == true)
            GeneratorSettingsBox.Text = window.GeneratorSettings;
    }

    private void SeedAssistant_Click(object sender, RoutedEventArgs e)
    {
        var window = new SeedAssistantWindow(SeedBox.Text, FolderBox.Text.Trim()) { Owner = OwnerFor(sender) };
        if (window.ShowDialog() == true)
            SeedBox.Text = window.SelectedSeed;
    }

    /// <summary>
    /// The method is async void because it is an event handler. The LAN address is found
    /// synchronously, then the WAN lookup is awaited so the UI stays responsive.
    /// </summary>
    private async void DetectIp_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Foreground = Brushes.LightSteelBlue;
        ErrorText.Text = "Detecting internal LAN and WAN addresses...";
        // Adapters whose name or description contains any of these words, case-insensitively, are
        // treated as VPN or virtual adapters and skipped.
        var blocked = new[] { "vpn", "tunnel", "wireguard", "nord", "tap", "tailscale", "zerotier", "virtual", "hyper-v", "vethernet" };
        // Keeps adapters that are up, not loopback, not tunnel, and have an IPv4 gateway other
        // than 0.0.0.0. It orders Ethernet before Wi-Fi before others, then takes the first
        // private IPv4 unicast address across them, or null if none match.
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && !blocked.Any(word => (n.Name + " " + n.Description).Contains(word, StringComparison.OrdinalIgnoreCase)))
            .Where(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
            .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(x => x.Address)
            .FirstOrDefault(IsPrivateLan);
        InternalIpBox.Text = address?.ToString() ?? "Not detected";
        try
        {
            // The 8-second timeout bounds the wait. Any failure, including a timeout or no
            // network, shows Unavailable.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            WanIpBox.Text = (await client.GetStringAsync("https://api.ipify.org")).Trim();
        }
        catch
        {
            WanIpBox.Text = "Unavailable";
        }
        // The status colour depends only on whether a LAN address was found, not on whether the
        // WAN lookup succeeded.
        ErrorText.Foreground = address == null ? Brushes.Orange : Brushes.LightGreen;
        ErrorText.Text = address == null
            ? "No physical LAN adapter with an IPv4 gateway was detected. VPN and tunnel adapters were excluded."
            : $"LAN {InternalIpBox.Text} is the router-forwarding destination. Outside players use {WanIpBox.Text}:{PortBox.Text}.";
    }

    private static bool IsPrivateLan(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
            return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168);
    }

    private void StaticIpHelp_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, "Router forwarding uses two different addresses:\n\n• Internal LAN IP: reserve this PC's LAN address in the router's DHCP settings, then forward the selected TCP/UDP server port to that address.\n• WAN/public IP: give outside players this address followed by the port, for example 203.0.113.10:25565.\n\nKeep Paper bind address blank so Paper listens on the physical LAN adapter. A VPN can change the detected public address and may prevent normal router forwarding. Some providers use carrier-grade NAT, which can also prevent inbound connections.\n\nBRAVIDOR does not automatically change the router or Windows network configuration.", "Router forwarding guidance", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PaperBindHelp_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, "Paper bind address controls which local network interface accepts Minecraft connections.\n\nRecommended: leave this field blank. BRAVIDOR then writes server-ip= and Paper listens on all available local interfaces.\n\nDo not enter the WAN/public IP. Enter a specific LAN IP only for advanced multi-adapter troubleshooting; if that address changes or is unavailable, Paper may fail to start or players may be unable to connect.", "Paper Bind Help", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ServerManagement_Click(object sender, RoutedEventArgs e)
    {
        // Opens server management for the trimmed folder text as a modal dialog, and its result is
        // not used.
        new ServerManagementWindow(FolderBox.Text.Trim(), true, null, null) { Owner = OwnerFor(sender) }.ShowDialog();
    }

    /// <summary>
    /// Checks the fields in a fixed order and stops at the first failure, showing its message in
    /// ErrorText. Only after every check passes does it ask the profile and disk questions and then
    /// build Options.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Red is the colour for the validation messages below. The rename branch switches it to
        // green.
        ErrorText.Foreground = new SolidColorBrush(Color.FromRgb(255, 138, 128));
        ErrorText.Text = "";
        var folder = FolderBox.Text.Trim();
        var world = WorldNameBox.Text.Trim();
        // Blank generator settings become an empty JSON object, so the JSON check below passes.
        var generatorSettings = string.IsNullOrWhiteSpace(GeneratorSettingsBox.Text) ? "{}" : GeneratorSettingsBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(folder))
        {
            ErrorText.Text = "Choose a server install folder.";
            return;
        }
        // The server list message must be 1 to 59 characters after trimming.
        if (string.IsNullOrWhiteSpace(MotdBox.Text.Trim()) || MotdBox.Text.Trim().Length > 59)
        {
            ErrorText.Text = "Enter a server list message from 1 to 59 characters.";
            return;
        }
        // The world name becomes a folder name, so characters that are invalid in file names are
        // rejected.
        if (string.IsNullOrWhiteSpace(world) || world.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ErrorText.Text = "Enter a valid world folder name.";
            return;
        }
        try
        {
            // The text is parsed only to prove it is valid JSON, and the document is disposed at
            // once.
            using var document = JsonDocument.Parse(generatorSettings);
        }
        catch (JsonException)
        {
            ErrorText.Text = "Generator settings must be valid JSON. Use {} for normal generation or open Guidance.";
            return;
        }
        // A blank field is allowed. Otherwise only IPv4 is accepted, so an IPv6 address such as
        // ::1 is rejected.
        if (!string.IsNullOrWhiteSpace(ServerIpBox.Text)
            && (!IPAddress.TryParse(ServerIpBox.Text.Trim(), out var serverIp) || serverIp.AddressFamily != AddressFamily.InterNetwork))
        {
            ErrorText.Text = "Server IP must be a valid IPv4 address or left blank.";
            return;
        }
        if (!Int(MaxPlayersBox.Text, 1, 1000, out var maxPlayers))
        {
            ErrorText.Text = "Maximum players must be from 1 to 1000.";
            return;
        }
        if (!Int(PortBox.Text, 1, 65535, out var port))
        {
            ErrorText.Text = "Server port must be from 1 to 65535.";
            return;
        }
        // Both values are in GB and must each lie within 1–128, with max at least min. For
        // example, min 4 with max 2 fails even though each is in range.
        if (!Int(MinMemoryBox.Text, 1, 128, out var minMemory) || !Int(MaxMemoryBox.Text, 1, 128, out var maxMemory) || maxMemory < minMemory)
        {
            ErrorText.Text = "Memory must be from 1 to 128 GB, and maximum must be at least minimum.";
            return;
        }
        if (!Int(ViewDistanceBox.Text, 3, 32, out var viewDistance) || !Int(SimulationDistanceBox.Text, 3, 32, out var simulationDistance))
        {
            ErrorText.Text = "View and simulation distances must be from 3 to 32.";
            return;
        }
        if (!Int(SpawnProtectionBox.Text, 0, 1000, out var spawnProtection))
        {
            ErrorText.Text = "Spawn protection must be from 0 to 1000.";
            return;
        }
        if (EulaBox.IsChecked != true)
        {
            ErrorText.Text = "Read and accept the Minecraft EULA before creating the server.";
            return;
        }
        // Full paths are compared so that relative and absolute forms of the same folder match.
        var fullFolder = Path.GetFullPath(folder);
        // Finds a local profile with the same port and folder but a different world name, which
        // means this world would join an existing server. Declining the prompt abandons the save.
        var existingServer = ServerProfileStore.Load().FirstOrDefault(x => x.IsLocal
            && x.Port == port
            && Path.GetFullPath(x.Folder).Equals(fullFolder, StringComparison.OrdinalIgnoreCase)
            && !x.WorldName.Equals(world, StringComparison.OrdinalIgnoreCase));
        if (existingServer != null
            && MessageBox.Show(this, $"Add '{world}' as another selectable world on the existing server at port {port}?\n\nOnly one world on this server can run at a time. BRAVIDOR Minecraft GUI will switch worlds while the server is stopped.", "Add world to existing server", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var replaceExisting = false;
        var worldPath = Path.Combine(folder, world);
        // A world counts as existing only if its folder holds level.dat, so an empty folder with
        // that name is not treated as a world.
        if (Directory.Exists(worldPath) && File.Exists(Path.Combine(worldPath, "level.dat")))
        {
            var choice = MessageBox.Show(this, $"A Minecraft world named '{world}' already exists at:\n\n{worldPath}\n\nYes: replace it (BRAVIDOR will retain a recoverable backup)\nNo: create a new world with a new name\nCancel: return without saving", "Existing world found", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (choice == MessageBoxResult.Cancel)
                return;
            if (choice == MessageBoxResult.No)
            {
                // Tries name-2, name-3 and so on until no folder with that name exists. With
                // MyWorld and MyWorld-2 present, it picks MyWorld-3. The form is updated and the
                // save stops so the user can review the new name.
                var suffix = 2;
                string newName;
                do
                {
                    newName = $"{world}-{suffix++}";
                } while (Directory.Exists(Path.Combine(folder, newName)));
                WorldNameBox.Text = newName;
                ErrorText.Foreground = Brushes.LightGreen;
                ErrorText.Text = "New world name '" + newName + "' selected. Review it, then select Save server options again.";
                return;
            }
            // Choosing Yes saves the options with the replace flag set.
            replaceExisting = true;
        }
        // A changed port is treated as a new endpoint and needs confirmation. Declining returns
        // without saving.
        if (port != _originalPort
            && MessageBox.Show(this, $"Port changed from {_originalPort} to {port}.\n\nBRAVIDOR Minecraft GUI will register and display this as a separate server endpoint. Continue?", "Create server endpoint", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Unselected combo boxes fall back to fixed defaults. The whitelist checkbox fills both
        // whitelist flags, and EULA acceptance is passed as true because the checkbox check above
        // already required it.
        Options = new ServerSetupOptions(
            folder,
            MotdBox.Text.Trim(),
            world,
            SeedBox.Text.Trim(),
            LevelTypeBox.SelectedItem?.ToString() ?? "minecraft:normal",
            generatorSettings,
            GameModeBox.SelectedItem?.ToString() ?? "survival",
            DifficultyBox.SelectedItem?.ToString() ?? "easy",
            maxPlayers,
            port,
            ServerIpBox.Text.Trim(),
            minMemory,
            maxMemory,
            viewDistance,
            simulationDistance,
            spawnProtection,
            OnlineModeBox.IsChecked == true,
            WhitelistBox.IsChecked == true,
            WhitelistBox.IsChecked == true,
            ForceGameModeBox.IsChecked == true,
            AllowFlightBox.IsChecked == true,
            HardcoreBox.IsChecked == true,
            StructuresBox.IsChecked == true,
            LogIpsBox.IsChecked == true,
            true,
            _approvedPlayers.ToArray(),
            replaceExisting,
            RuntimeBox.SelectedItem?.ToString() ?? "Fabric");
        // In hosted mode the saved callback receives the options instead, because DialogResult can
        // only be set on a window shown with ShowDialog.
        if (_hosted)
        {
            _hostedSaved?.Invoke(Options);
            return;
        }
        DialogResult = true;
    }

    /// <summary>
    /// Parses with int.TryParse and accepts only values from min to max inclusive. Non-numeric
    /// text, overflow and out-of-range values all return false.
    /// </summary>
    private static bool Int(string text, int min, int max, out int value)
    {
        return int.TryParse(text, out value) && value >= min && value <= max;
    }
}
