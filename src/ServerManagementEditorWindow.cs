/*
 * Edits an existing Minecraft server's settings in a window that is built entirely in code. The
 * world combo box drives LoadWorld, which fills every control from that world's server.properties.
 * Save runs in a fixed order: it checks the inputs, then checks that nothing is listening on the
 * port, then updates the profile store, then rewrites server.properties and the -Xms/-Xmx flags in
 * the start scripts. After that it rebinds the world list and raises Saved. DeleteWorld runs the
 * same running-server check, then moves the world folders into a backup and removes the profile.
 * Both actions rely on the shared _server key and world list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Bravidor.MinecraftServerMods;
public sealed class ServerManagementEditorWindow : DarkTemplateWindow
{
    /// <summary>
    /// This field is not readonly because Save replaces it when a port change alters the server
    /// key. DeleteWorld reads its Key to decide which stored profiles still belong to this server.
    /// </summary>
    private ServerChoice _server;
    private readonly System.Windows.Controls.ComboBox _world;
    private readonly System.Windows.Controls.ComboBox _game;
    private readonly System.Windows.Controls.ComboBox _difficulty;
    private readonly System.Windows.Controls.ComboBox _levelType;
    private readonly System.Windows.Controls.TextBox _name;
    private readonly System.Windows.Controls.TextBox _motd;
    private readonly System.Windows.Controls.TextBox _seed;
    private readonly System.Windows.Controls.TextBox _generatorSettings;
    private readonly System.Windows.Controls.TextBox _minRam;
    private readonly System.Windows.Controls.TextBox _maxRam;
    private readonly System.Windows.Controls.TextBox _maxPlayers;
    private readonly System.Windows.Controls.TextBox _port;
    private readonly System.Windows.Controls.TextBox _serverIp;
    private readonly System.Windows.Controls.TextBox _viewDistance;
    private readonly System.Windows.Controls.TextBox _simulationDistance;
    private readonly System.Windows.Controls.TextBox _spawnProtection;
    private readonly System.Windows.Controls.CheckBox _onlineMode;
    private readonly System.Windows.Controls.CheckBox _whitelist;
    private readonly System.Windows.Controls.CheckBox _enforceWhitelist;
    private readonly System.Windows.Controls.CheckBox _forceGameMode;
    private readonly System.Windows.Controls.CheckBox _allowFlight;
    private readonly System.Windows.Controls.CheckBox _hardcore;
    private readonly System.Windows.Controls.CheckBox _structures;
    private readonly System.Windows.Controls.CheckBox _logIps;
    private readonly System.Windows.Controls.TextBlock _status;
    /// <summary>
    /// Raised only at the end of a Save that passed every check. DeleteWorld does not raise it.
    /// </summary>
    public event EventHandler? Saved;

    public ServerManagementEditorWindow(ServerChoice server)
    {
        _server = server;
        Title = "BRAVIDOR-MC Server & GUI — Edit Server";
        Width = 700; Height = 760; MinWidth = 620; MinHeight = 620; WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        _name = new() { Text = server.Primary.Name };
        (int min, int max) = ReadMemory(server.Primary.Folder);
        _minRam = new() { Text = min.ToString() };
        _maxRam = new() { Text = max.ToString() };
        _world = new() { ItemsSource = server.Worlds, DisplayMemberPath = nameof(ServerProfile.WorldName) };
        // The handler is attached after SelectedIndex is set and before the other controls exist.
        // This keeps LoadWorld from running while _game and the rest are still null. The
        // constructor calls LoadWorld itself once everything is built.
        _world.SelectedIndex = 0; _world.SelectionChanged += (_, _) => LoadWorld();
        _game = new() { ItemsSource = new[] { "survival", "creative", "adventure", "spectator" } };
        _difficulty = new() { ItemsSource = new[] { "peaceful", "easy", "normal", "hard" } };
        // A level type found in the file that is not in this list leaves no selection. LoadWorld
        // then puts the raw value into Text, and Save falls back to Text.
        _levelType = new() { ItemsSource = new[] { "minecraft:normal","minecraft:flat","minecraft:large_biomes","minecraft:amplified","minecraft:single_biome_surface" } };
        _motd = new(); _seed = new(); _generatorSettings = new(); _maxPlayers = new(); _port = new(); _serverIp = new(); _viewDistance = new();
        _simulationDistance = new(); _spawnProtection = new();
        _onlineMode = new() { Content = "Verify Minecraft accounts" }; _whitelist = new() { Content = "Use whitelist" };
        _enforceWhitelist = new() { Content = "Enforce whitelist" }; _forceGameMode = new() { Content = "Force default game mode" };
        _allowFlight = new() { Content = "Allow flight" }; _hardcore = new() { Content = "Hardcore" }; _structures = new() { Content = "Generate structures" };
        _logIps = new() { Content = "Log player IP addresses" };
        _status = new() { TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.LightSteelBlue, Margin = new(4, 8, 4, 0) };
        // These values replace the size set at the top of the constructor, so they are the ones in
        // effect.
        Width = 860; Height = 820; MinWidth = 720; MinHeight = 650;
        System.Windows.Controls.StackPanel panel = new() { Margin = new(22) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "EXISTING SERVER SETTINGS", FontSize = 25, FontWeight = System.Windows.FontWeights.Bold, Margin = new(4, 0, 4, 4) });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Stop the server before saving. World-generation changes apply only to newly generated chunks.", TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.LightSteelBlue, Margin = new(4, 0, 4, 12) });
        panel.Children.Add(Section("Server and world"));
        panel.Children.Add(Field("Server Name", _name)); panel.Children.Add(Field("World", _world));
        panel.Children.Add(Field("Server list message (MOTD)", _motd));
        panel.Children.Add(Section("World generation"));
        System.Windows.Controls.Primitives.UniformGrid generation = new() { Columns = 2 };
        generation.Children.Add(Field("Seed (new chunks only)", _seed)); generation.Children.Add(Field("Level type (new chunks only)", _levelType));
        panel.Children.Add(generation); panel.Children.Add(Field("Generator settings JSON (new chunks only)", _generatorSettings));
        panel.Children.Add(Section("Gameplay"));
        System.Windows.Controls.Primitives.UniformGrid gameplay = new() { Columns = 3 };
        gameplay.Children.Add(Field("Game Mode", _game)); gameplay.Children.Add(Field("Difficulty", _difficulty));
        gameplay.Children.Add(Field("Maximum Players", _maxPlayers));
        panel.Children.Add(gameplay);
        System.Windows.Controls.Primitives.UniformGrid distances = new() { Columns = 3 };
        distances.Children.Add(Field("View Distance", _viewDistance)); distances.Children.Add(Field("Simulation Distance", _simulationDistance));
        distances.Children.Add(Field("Spawn Protection", _spawnProtection));
        panel.Children.Add(distances);
        panel.Children.Add(Checks(_forceGameMode, _allowFlight, _hardcore, _structures));
        panel.Children.Add(Section("Player access and identity")); panel.Children.Add(Checks(_onlineMode, _whitelist, _enforceWhitelist, _logIps));
        panel.Children.Add(Section("Network and memory"));
        System.Windows.Controls.Primitives.UniformGrid network = new() { Columns = 2 };
        network.Children.Add(Field("Server Port", _port)); network.Children.Add(Field("Server Bind Address (blank recommended)", _serverIp));
        panel.Children.Add(network);
        System.Windows.Controls.Primitives.UniformGrid memory = new() { Columns = 2 };
        memory.Children.Add(Field("Minimum RAM (GB)", _minRam)); memory.Children.Add(Field("Maximum RAM (GB)", _maxRam));
        panel.Children.Add(memory);
        System.Windows.Controls.Primitives.UniformGrid actions = new() { Columns = 2 };
        actions.Children.Add(Action("Save Changes", Save, primary: true)); actions.Children.Add(Action("Delete World", DeleteWorld, danger: true));
        panel.Children.Add(actions);
        panel.Children.Add(_status); Content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // Fills the controls from the first world, which was selected before the handler was
        // attached.
        LoadWorld();
    }
    private static System.Windows.Controls.TextBlock Section(string label) => new() { Text = label.ToUpperInvariant(), FontWeight = System.Windows.FontWeights.Bold, FontSize = 17, Margin = new(4, 14, 4, 4), Foreground = System.Windows.Media.Brushes.LightSteelBlue };
    private static System.Windows.Controls.StackPanel Field(string label, System.Windows.Controls.Control control) { System.Windows.Controls.StackPanel panel=new(){Margin=new(4,4,4,8)}; panel.Children.Add(new System.Windows.Controls.TextBlock{Text=label}); panel.Children.Add(control); return panel; }
    private static System.Windows.Controls.WrapPanel Checks(params System.Windows.Controls.CheckBox[] boxes) { System.Windows.Controls.WrapPanel panel=new(){Margin=new(4,2,4,8)}; foreach(System.Windows.Controls.CheckBox box in boxes){box.Margin=new(4,5,20,5);panel.Children.Add(box);} return panel; }
    /// <summary>
    /// A primary button takes the "PrimaryButton" style through a resource reference, so it follows
    /// theme changes. A danger button gets a fixed background colour instead.
    /// </summary>
    private static System.Windows.Controls.Button Action(string label,System.Windows.RoutedEventHandler click,bool primary=false,bool danger=false){System.Windows.Controls.Button button=new(){Content=label,Margin=new(4)};if(primary)button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty,"PrimaryButton");if(danger)button.Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107,43,49));button.Click+=click;return button;}
    /// <summary>
    /// Null when nothing is selected, for example after the list is rebound to an empty array.
    /// </summary>
    private ServerProfile? SelectedWorld => _world.SelectedItem as ServerProfile;
    /// <summary>
    /// Each control reads its key from the selected world's server.properties, and the file is
    /// reopened for every key. Fallbacks come partly from the profile: gamemode uses
    /// profile.GameMode, motd uses profile.Name and server-port uses profile.Port. Setting
    /// SelectedItem to a string that is not in a combo list leaves that combo unselected.
    /// </summary>
    private void LoadWorld()
    {
        ServerProfile? profile = SelectedWorld; if (profile is null) return;
        _game.SelectedItem = ReadProperty(profile.Folder,"gamemode",profile.GameMode);
        _difficulty.SelectedItem = ReadProperty(profile.Folder,"difficulty","easy"); _motd.Text=ReadProperty(profile.Folder,"motd",profile.Name);
        _seed.Text=ReadProperty(profile.Folder,"level-seed",""); _levelType.SelectedItem=ReadProperty(profile.Folder,"level-type","minecraft:normal");
        if(_levelType.SelectedIndex<0) _levelType.Text=ReadProperty(profile.Folder,"level-type","minecraft:normal");
        _generatorSettings.Text=ReadProperty(profile.Folder,"generator-settings","{}");
        _maxPlayers.Text=ReadProperty(profile.Folder,"max-players","20"); _port.Text=ReadProperty(profile.Folder,"server-port",profile.Port.ToString()); _serverIp.Text=ReadProperty(profile.Folder,"server-ip","");
        _viewDistance.Text=ReadProperty(profile.Folder,"view-distance","10"); _simulationDistance.Text=ReadProperty(profile.Folder,"simulation-distance","10"); _spawnProtection.Text=ReadProperty(profile.Folder,"spawn-protection","16");
        _onlineMode.IsChecked=ReadBool(profile.Folder,"online-mode",true); _whitelist.IsChecked=ReadBool(profile.Folder,"white-list",false); _enforceWhitelist.IsChecked=ReadBool(profile.Folder,"enforce-whitelist",false);
        _forceGameMode.IsChecked=ReadBool(profile.Folder,"force-gamemode",false); _allowFlight.IsChecked=ReadBool(profile.Folder,"allow-flight",false); _hardcore.IsChecked=ReadBool(profile.Folder,"hardcore",false);
        _structures.IsChecked=ReadBool(profile.Folder,"generate-structures",true); _logIps.IsChecked=ReadBool(profile.Folder,"log-ips",true);
    }
    /// <summary>
    /// The checks run before anything is written, and the first failure shows a warning and
    /// returns. The RAM and player checks come before the port probe, so a bad value such as min 4,
    /// max 2 is reported without a network delay.
    /// </summary>
    private void Save(object sender, System.Windows.RoutedEventArgs e)
    {
        ServerProfile? profile=SelectedWorld; if(profile is null) return;
        if (!int.TryParse(_minRam.Text, out int min) || !int.TryParse(_maxRam.Text, out int max) ||
            min < 1 || max < min || max > 128 || !int.TryParse(_maxPlayers.Text, out int players) ||
            players is < 1 or > 1000)
        { Warn("RAM must be 1–128 GB with maximum at least minimum. Maximum players must be 1–1000."); return; }
        // Stops here if something answers on the selected world's configured port.
        if (!CanChangeWorld(profile)) return;
        // The port is validated as typed. It becomes both server-port and the base for the RCON
        // port written below.
        if (!int.TryParse(_port.Text, out int port) || port is < 1 or > 65535 ||
            !int.TryParse(_viewDistance.Text, out int viewDistance) || viewDistance is < 3 or > 32 ||
            !int.TryParse(_simulationDistance.Text, out int simulationDistance) || simulationDistance is < 3 or > 32 ||
            !int.TryParse(_spawnProtection.Text, out int spawnProtection) || spawnProtection is < 0 or > 1000)
        { Warn("Port must be 1–65535; view/simulation distance 3–32; and spawn protection 0–1000."); return; }
        // Length is measured before trimming, and text that is only whitespace is rejected.
        if (string.IsNullOrWhiteSpace(_motd.Text) || _motd.Text.Length > 59)
        { Warn("Server list message must contain 1–59 characters."); return; }
        // Only checks that the text parses. Blank text counts as "{}", and the same substitution
        // is applied when writing.
        try
        { JsonDocument.Parse(string.IsNullOrWhiteSpace(_generatorSettings.Text)?"{}":_generatorSettings.Text); }
        catch (JsonException) { Warn("Generator settings must be valid JSON. Use {} for normal generation."); return; }
        // Blank is allowed and means no bind address. Otherwise the trimmed text must parse as an
        // address in the IPv4 family, so IPv6 literals are refused.
        if (!string.IsNullOrWhiteSpace(_serverIp.Text) && (!System.Net.IPAddress.TryParse(_serverIp.Text.Trim(), out System.Net.IPAddress? serverAddress)
            || serverAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork))
        { Warn("Server bind address must be a valid IPv4 address or left blank."); return; }
        // Every stored profile sharing this server's key is rewritten, not only the selected
        // world.
        List<ServerProfile> profiles=ServerProfileStore.Load();
        for(int i=0;i<profiles.Count;i++)
            if(ServerProfileStore.ServerKey(profiles[i]).Equals(_server.Key,StringComparison.OrdinalIgnoreCase))
            {
                // The Id embeds the new port and the lower-cased folder and world name. For
                // example, port 25570 gives "<address>:25570:<folder>:<world>".
                string id=$"{profiles[i].Address}:{port}:{profiles[i].Folder.ToLowerInvariant()}:{profiles[i].WorldName.ToLowerInvariant()}";
                // The right-hand expressions read profiles[i] before it is replaced, so the Id
                // comparison uses the old Id. A blank name keeps the previous one. RCON is the
                // port plus 10, capped, so 25565 gives 25575 and 65530 gives 65535. Only the
                // selected world takes the new game mode.
                profiles[i]=profiles[i] with { Id=id, Name=_name.Text.Trim().Length>0?_name.Text.Trim():profiles[i].Name, Port=port, RconPort=Math.Min(65535,port+10),
                    GameMode=profiles[i].Id.Equals(profile.Id,StringComparison.OrdinalIgnoreCase)?_game.SelectedItem?.ToString()??"survival":profiles[i].GameMode };
            }
        ServerProfileStore.Save(profiles);
        // These keys replace their existing lines or are appended. A blank bind address is written
        // as an empty server-ip.
        var values=new Dictionary<string,string>{["motd"]=_motd.Text.Trim(),["level-seed"]=_seed.Text.Trim(),["level-type"]=_levelType.SelectedItem?.ToString()??_levelType.Text,
            ["generator-settings"]=string.IsNullOrWhiteSpace(_generatorSettings.Text)?"{}":_generatorSettings.Text.Trim(),
            ["gamemode"]=_game.SelectedItem?.ToString()??"survival",["difficulty"]=_difficulty.SelectedItem?.ToString()??"easy",["max-players"]=players.ToString(),
            ["server-port"]=port.ToString(),["rcon.port"]=Math.Min(65535,port+10).ToString(),["server-ip"]=_serverIp.Text.Trim(),
            ["view-distance"]=viewDistance.ToString(),["simulation-distance"]=simulationDistance.ToString(),["spawn-protection"]=spawnProtection.ToString(),
            ["online-mode"]=Bool(_onlineMode),["white-list"]=Bool(_whitelist),["enforce-whitelist"]=Bool(_enforceWhitelist),
            ["force-gamemode"]=Bool(_forceGameMode),["allow-flight"]=Bool(_allowFlight),["hardcore"]=Bool(_hardcore),
            ["generate-structures"]=Bool(_structures),["log-ips"]=Bool(_logIps)};
        // Properties and memory are written only under the selected world's Folder. Memory is
        // unchanged when that folder has no start script.
        WriteProperties(profile.Folder,values); WriteMemory(profile.Folder,min,max);
        // The server key and the listed profiles embed the port, so both are taken from the saved
        // store; the selected world stays selected and its fields reload.
        string key=ServerProfileStore.ServerKey(profile with { Port=port });
        ServerProfile[] worlds=profiles.Where(x=>ServerProfileStore.ServerKey(x).Equals(key,StringComparison.OrdinalIgnoreCase)).ToArray();
        // If no stored profile matches the new key, the edited profile itself stands in as
        // primary.
        _server=new ServerChoice(key,worlds.FirstOrDefault()??profile,worlds);
        _world.ItemsSource=worlds;_world.SelectedItem=worlds.FirstOrDefault(x=>x.WorldName.Equals(profile.WorldName,StringComparison.OrdinalIgnoreCase));
        _status.Text="Settings saved. Duplicate configured ports are allowed; BRAVIDOR checks active port conflicts only when a server starts.";
        Saved?.Invoke(this,EventArgs.Empty);
    }
    /// <summary>
    /// Runs the same running-server check as Save, then asks for confirmation. Only then does it
    /// move the folders and remove the profile from the store.
    /// </summary>
    private void DeleteWorld(object sender,System.Windows.RoutedEventArgs e)
    {
        ServerProfile? profile=SelectedWorld; if(profile is null) return;
        // Counts the worlds currently bound to the combo box, which are this server's worlds.
        if(_world.Items.Count<=1){Warn("A server must retain at least one world. Create another world before deleting this one.");return;}
        if(!CanChangeWorld(profile))return;
        if(System.Windows.MessageBox.Show(this,$"Delete world '{profile.WorldName}' from this server?\n\nIts Overworld, Nether, and End folders will be moved to a recoverable backup.","Delete World",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Warning)!=System.Windows.MessageBoxResult.Yes)return;
        BackupWorld(profile,"Deleted Worlds");
        // Removes by Id, so only the selected world's profile goes. The files have already been
        // moved by this point.
        List<ServerProfile> profiles=ServerProfileStore.Load();profiles.RemoveAll(x=>x.Id.Equals(profile.Id,StringComparison.OrdinalIgnoreCase));ServerProfileStore.Save(profiles);
        // Setting SelectedIndex to 0 on the new list fires SelectionChanged, which reloads the
        // controls for the first remaining world.
        ServerProfile[] remaining=profiles.Where(x=>ServerProfileStore.ServerKey(x).Equals(_server.Key,StringComparison.OrdinalIgnoreCase)).ToArray();_world.ItemsSource=remaining;_world.SelectedIndex=0;
        _status.Text=$"World '{profile.WorldName}' was removed. Its files remain in the recoverable backup.";
    }
    private bool CanChangeWorld(ServerProfile profile)
    {
        // A connection to loopback on the profile's port that completes within 350 ms counts as
        // the server running. A timeout returns false from Wait. A refused connection throws, the
        // empty catch swallows it, and the world is treated as stopped.
        try{using System.Net.Sockets.TcpClient client=new();if(client.ConnectAsync("127.0.0.1",profile.Port).Wait(350)){Warn("Stop the server before changing server settings or world files.");return false;}}catch{}
        return true;
    }
    private static void BackupWorld(ServerProfile profile,string category)
    {
        // The backup path is <folder>/.bravidor-backups/<category>/<local time to the second>.
        string stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss"),backup=Path.Combine(profile.Folder,".bravidor-backups",category,stamp);
        // Covers the main world folder plus its "_nether" and "_the_end" folders. Missing ones are
        // skipped, and the backup directory is created only when at least one exists.
        // Directory.Move relocates the folder rather than copying it.
        foreach(string folder in new[]{profile.WorldName,profile.WorldName+"_nether",profile.WorldName+"_the_end"})
        { string source=Path.Combine(profile.Folder,folder); if(Directory.Exists(source)){Directory.CreateDirectory(backup);Directory.Move(source,Path.Combine(backup,folder));}}
    }
    /// <summary>
    /// Takes the first script, Fabric before Paper, that contains both flags in whole gigabytes,
    /// matched without regard to case. For example, "-Xms2G -Xmx6G" gives (2,6). A value such as
    /// "-Xmx6144M" does not match, so the next script or the default (4,4) applies.
    /// </summary>
    private static (int Min,int Max) ReadMemory(string folder)
    {
        foreach(string file in new[]{"start-fabric.cmd","start-paper.cmd"})
        { string path=Path.Combine(folder,file); if(!File.Exists(path))continue; string text=File.ReadAllText(path);
            var min=System.Text.RegularExpressions.Regex.Match(text,@"-Xms(\d+)G",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var max=System.Text.RegularExpressions.Regex.Match(text,@"-Xmx(\d+)G",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if(min.Success&&max.Success)return(int.Parse(min.Groups[1].Value),int.Parse(max.Groups[1].Value)); }
        return(4,4);
    }
    /// <summary>
    /// Updates every script that exists, replacing each -Xms/-Xmx gigabyte flag it finds. A script
    /// with no such flags is rewritten unchanged.
    /// </summary>
    private static void WriteMemory(string folder,int min,int max)
    {
        foreach(string file in new[]{"start-fabric.cmd","start-paper.cmd"})
        { string path=Path.Combine(folder,file); if(!File.Exists(path))continue; string text=File.ReadAllText(path);
            text=System.Text.RegularExpressions.Regex.Replace(text,@"-Xms\d+G",$"-Xms{min}G",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text=System.Text.RegularExpressions.Regex.Replace(text,@"-Xmx\d+G",$"-Xmx{max}G",System.Text.RegularExpressions.RegexOptions.IgnoreCase);File.WriteAllText(path,text);}
    }
    /// <summary>
    /// Matches the first line that starts with "key=", ignoring case. Because the "=" is part of
    /// the prefix, "level-type" cannot match a longer key. The value is everything after the first
    /// '=', untrimmed, so "motd=A=B" yields "A=B". A missing file or key returns the fallback.
    /// </summary>
    internal static string ReadProperty(string folder,string key,string fallback)
    {
        string path=Path.Combine(folder,"server.properties");if(!File.Exists(path))return fallback;
        string? line=File.ReadLines(path).FirstOrDefault(x=>x.StartsWith(key+"=",StringComparison.OrdinalIgnoreCase));
        return line is null?fallback:line[(line.IndexOf('=')+1)..];
    }
    /// <summary>
    /// The fallback is passed in lower case, as "true" or "false". A value that bool.TryParse
    /// rejects, such as "yes", also yields the fallback.
    /// </summary>
    private static bool ReadBool(string folder,string key,bool fallback)=>bool.TryParse(ReadProperty(folder,key,fallback.ToString().ToLowerInvariant()),out bool value)?value:fallback;
    /// <summary>
    /// An unchecked or indeterminate box is written as "false".
    /// </summary>
    private static string Bool(System.Windows.Controls.CheckBox box)=>(box.IsChecked==true).ToString().ToLowerInvariant();
    /// <summary>
    /// Keeps every other line and its order. Each key replaces its first matching line in place,
    /// and keys that are not present are appended at the end. A missing file is created holding
    /// only these values.
    /// </summary>
    internal static void WriteProperties(string folder,IReadOnlyDictionary<string,string> values)
    {
        string path=Path.Combine(folder,"server.properties");
        List<string> lines=File.Exists(path)?File.ReadAllLines(path).ToList():[];
        foreach(KeyValuePair<string,string> pair in values){int index=lines.FindIndex(x=>x.StartsWith(pair.Key+"=",StringComparison.OrdinalIgnoreCase));if(index>=0)lines[index]=pair.Key+"="+pair.Value;else lines.Add(pair.Key+"="+pair.Value);}
        // Writes a sibling temp file and then moves it over server.properties. The old file is
        // therefore replaced by a rename instead of being truncated and rewritten in place.
        string temp=path+".bravidor-new";File.WriteAllLines(temp,lines);File.Move(temp,path,true);
    }
    /// <summary>
    /// Single-key form of WriteProperties, with the same matching, appending and temp-file
    /// replacement.
    /// </summary>
    private static void WriteProperty(string folder,string key,string value)
    {
        string path=Path.Combine(folder,"server.properties");
        List<string> lines=File.Exists(path)?File.ReadAllLines(path).ToList():[];
        int index=lines.FindIndex(x=>x.StartsWith(key+"=",StringComparison.OrdinalIgnoreCase));
        if(index>=0)lines[index]=key+"="+value;else lines.Add(key+"="+value);
        string temp=path+".bravidor-new";File.WriteAllLines(temp,lines);File.Move(temp,path,true);
    }
    /// <summary>
    /// Shows the warning modally, owned by this window, so the window stays blocked until it is
    /// dismissed.
    /// </summary>
    private void Warn(string text)=>System.Windows.MessageBox.Show(this,text,"Edit Server",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);
}
