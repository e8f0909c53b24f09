/*
 * Works on one server folder, normalized to a full path so it can be compared with the folders of
 * stored server profiles. With the plugins flag, the top list shows the JARs in the mods or
 * plugins subfolder, and adds and removals are backed up under .bravidor-backups. Without it, the
 * list shows the operators in ops.json, which change only while no server answers on the folder's
 * port. The lower list groups the folder's profiles into servers and opens the edit, add-world and
 * backup windows for the chosen one. Every button goes through Run or RunAsync, so failures end up
 * in the status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Manages one server folder: its mod or plugin JARs, or its operators in ops.json, and the
/// registered servers in it, which it edits, extends with worlds and backs up.
/// </summary>
public sealed class ServerManagementWindow : DarkTemplateWindow
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so the Operator record maps
    /// to the uuid, name, level and bypassesPlayerLimit keys of ops.json.
    /// </summary>
    private static readonly JsonSerializerOptions OpsJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _folder;
    /// <summary>
    /// Passed on to ServerBackupsWindow. A missing callback becomes a no-op, so it never has to be
    /// checked for null.
    /// </summary>
    private readonly Action<string> _command;
    private readonly string _runtime;
    private readonly ListBox _items = new() { Height = 220 };
    private readonly ListBox _servers = new() { Height = 90 };
    private readonly TextBox _player = new() { MinWidth = 180, Margin = new Thickness(4) };
    /// <summary>
    /// Operator levels 1 to 4, stored as boxed ints, with 4 preselected. The casts to int below
    /// rely on these items.
    /// </summary>
    private readonly ComboBox _level = new() { ItemsSource = new[] { 1, 2, 3, 4 }, SelectedItem = 4, MinWidth = 60, Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Kept in the same order as the rows of _items, so a selected row index points at the matching
    /// operator.
    /// </summary>
    private List<Operator> _operators = new();
    /// <summary>
    /// One entry per row of _servers, in the same order.
    /// </summary>
    private List<ServerChoice> _choices = new();

    public ServerManagementWindow(string folder, bool plugins, Action<string>? command, string? runtime)
    {
        _folder = Path.GetFullPath(folder); _command = command ?? (_ => { });
        // Runtime precedence is the caller's value, then the first stored profile for this folder,
        // then Fabric if fabric-server-launch.jar is present, and otherwise Paper. The runtime
        // decides the JAR subfolder and the labels.
        _runtime = runtime ?? Profiles().FirstOrDefault()?.Runtime
            ?? (File.Exists(Path.Combine(_folder, "fabric-server-launch.jar")) ? "Fabric" : "Paper");
        Title = "BRAVIDOR-MC Server & GUI — Server Management"; Width = 780; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = AddWorldWindow.FormGrid(6);
        AddWorldWindow.Place(root, 0, new TextBlock { Text = (plugins ? JarFolderName : "permissions").ToUpperInvariant() + "  •  " + _folder, FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        AddWorldWindow.Add(root, 1, plugins ? $"{_runtime} JARs in {JarFolder}" : "Operators in ops.json", _items);
        var actions = AddWorldWindow.Place(root, 2, new WrapPanel { Margin = new Thickness(0, 0, 0, 12) });
        if (plugins)
        {
            actions.Children.Add(AddWorldWindow.Primary("ADD JARS...", (_, _) => Run(AddJars)));
            actions.Children.Add(AddWorldWindow.Primary("REMOVE", (_, _) => Run(RemoveJar)));
            ShowJars();
        }
        else
        {
            actions.Children.Add(_level);
            actions.Children.Add(AddWorldWindow.Primary("SET LEVEL", (_, _) => RunAsync(() => ChangeOperatorAsync(remove: false))));
            actions.Children.Add(AddWorldWindow.Primary("REMOVE", (_, _) => RunAsync(() => ChangeOperatorAsync(remove: true))));
            actions.Children.Add(_player);
            actions.Children.Add(AddWorldWindow.Primary("ADD OPERATOR", (_, _) => RunAsync(AddOperatorAsync)));
            ShowOperators();
        }
        AddWorldWindow.Add(root, 3, "Registered servers in this folder", _servers);
        var server = AddWorldWindow.Place(root, 4, new WrapPanel());
        server.Children.Add(AddWorldWindow.Primary("EDIT SERVER...", (_, _) => RunAsync(EditServerAsync)));
        server.Children.Add(AddWorldWindow.Primary("ADD WORLD...", (_, _) => RunAsync(AddWorldAsync)));
        server.Children.Add(AddWorldWindow.Primary("BACKUPS...", (_, _) => Run(OpenBackups)));
        AddWorldWindow.Place(root, 5, _status);
        Content = root;
        // Servers are loaded only once the window is shown, because the online check awaits a port
        // probe for each server.
        Loaded += (_, _) => RunAsync(ShowServersAsync);
    }

    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { _status.Text = "The change could not be made: " + ex.Message; }
    }

    /// <summary>
    /// Declared async void so it can serve as a click handler. Its catch is the only place that
    /// handles the action's exceptions.
    /// </summary>
    private async void RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { _status.Text = "The change could not be made: " + ex.Message; }
    }

    /// <summary>
    /// Compares full paths ignoring case, so a profile stored with different casing still belongs
    /// to this folder.
    /// </summary>
    private List<ServerProfile> Profiles() =>
        ServerProfileStore.Load().Where(x => Path.GetFullPath(x.Folder).Equals(_folder, StringComparison.OrdinalIgnoreCase)).ToList();

    // Mods and plugins

    private string JarFolderName => string.Equals(_runtime, "Fabric", StringComparison.OrdinalIgnoreCase) ? "mods" : "plugins";
    private string JarFolder => Path.Combine(_folder, JarFolderName);
    /// <summary>
    /// Stamped to the second and recomputed on every read. AddJars and RemoveJar therefore read it
    /// once, so all backups of one action land in the same folder.
    /// </summary>
    private string BackupFolder => Path.Combine(_folder, ".bravidor-backups", JarFolderName, DateTime.Now.ToString("yyyyMMdd-HHmmss"));

    /// <summary>
    /// Lists file names only, sorted ignoring case. A missing folder shows an empty list.
    /// </summary>
    private void ShowJars() => _items.ItemsSource = Directory.Exists(JarFolder)
        ? Directory.GetFiles(JarFolder, "*.jar").Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
        : new List<string?>();

    private void AddJars()
    {
        // Environment variables in the preference are expanded, and the folder is created so the
        // dialog can open there even on first use.
        var finished = Path.GetFullPath(Environment.ExpandEnvironmentVariables(BravidorAppServices.Preferences.FinishedModsRoot));
        Directory.CreateDirectory(finished);
        var dialog = new OpenFileDialog { Title = $"Add {_runtime} JARs", InitialDirectory = finished, Filter = "Minecraft JAR files (*.jar)|*.jar", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        Directory.CreateDirectory(JarFolder);
        var backup = BackupFolder;
        foreach (var source in dialog.FileNames)
        {
            var target = Path.Combine(JarFolder, Path.GetFileName(source));
            // An existing JAR of the same name is copied to the backup folder before it is
            // replaced. The backup folder is created only when something needs backing up.
            if (File.Exists(target))
            {
                Directory.CreateDirectory(backup);
                File.Copy(target, Path.Combine(backup, Path.GetFileName(target)), true);
            }
            // Copied beside the target and moved over it, so no half-copied JAR is left in place.
            File.Copy(source, target + ".bravidor-new", true);
            File.Move(target + ".bravidor-new", target, true);
        }
        ShowJars();
        // Counts every chosen file, including those that replaced an existing JAR.
        _status.Text = $"Added {dialog.FileNames.Length} JAR{(dialog.FileNames.Length == 1 ? "" : "s")} to {JarFolder}. Restart the server to load them.";
    }

    private void RemoveJar()
    {
        if (_items.SelectedItem is not string name) { _status.Text = "Choose a JAR first."; return; }
        var backup = BackupFolder;
        Directory.CreateDirectory(backup);
        // Moved rather than deleted, so the JAR can be restored from the backup. A file of the
        // same name already in that second's backup folder is overwritten.
        File.Move(Path.Combine(JarFolder, name), Path.Combine(backup, name), true);
        ShowJars();
        _status.Text = $"Removed {name}. It is kept in {backup}.";
    }

    // Permissions

    /// <summary>An entry of ops.json.</summary>
    private sealed record Operator(string Uuid, string Name, int Level, bool BypassesPlayerLimit);

    private string OpsPath => Path.Combine(_folder, "ops.json");

    private void ShowOperators()
    {
        // A missing ops.json, or one holding JSON null, gives an empty list. The row texts are
        // built in list order, which keeps indexes aligned.
        _operators = File.Exists(OpsPath) ? JsonSerializer.Deserialize<List<Operator>>(File.ReadAllText(OpsPath), OpsJson) ?? new() : new();
        _items.ItemsSource = _operators.Select(x => $"{x.Name}  •  level {x.Level}").ToList();
    }

    private void SaveOperators()
    {
        Directory.CreateDirectory(_folder);
        // Written beside ops.json and then moved over it, so the file is never left half-written.
        // The list is then reread from disk.
        File.WriteAllText(OpsPath + ".bravidor-new", JsonSerializer.Serialize(_operators, OpsJson));
        File.Move(OpsPath + ".bravidor-new", OpsPath, true);
        ShowOperators();
    }

    /// <summary>
    /// A running server rewrites ops.json from memory, so changes are refused while something
    /// answers on its port.
    /// </summary>
    private async Task<bool> ServerStoppedAsync()
    {
        // server-port defaults to 25565 when it is missing or not an integer; a value such as
        // "abc" also gives 25565.
        var port = int.TryParse(ServerManagementEditorWindow.ReadProperty(_folder, "server-port", "25565"), out var value) ? value : 25565;
        if (!await MainWindow.IsServerListeningAsync(port)) return true;
        _status.Text = $"Stop the server on port {port} before changing its operators.";
        return false;
    }

    private async Task ChangeOperatorAsync(bool remove)
    {
        if (_items.SelectedIndex < 0) { _status.Text = "Choose an operator first."; return; }
        if (!await ServerStoppedAsync()) return;
        var index = _items.SelectedIndex;
        var chosen = _operators[index];
        // Removing drops the entry. Otherwise the with expression replaces only Level and keeps
        // the UUID, name and player-limit flag.
        if (remove) _operators.RemoveAt(index);
        else _operators[index] = chosen with { Level = (int)_level.SelectedItem };
        // Saves and reloads, so the list shows what is now on disk.
        SaveOperators();
        _status.Text = remove ? $"{chosen.Name} is no longer an operator." : $"{chosen.Name} is now an operator of level {_level.SelectedItem}.";
    }

    private async Task AddOperatorAsync()
    {
        var name = _player.Text.Trim();
        if (!ApprovedPlayersWindow.ValidName.IsMatch(name)) { _status.Text = "A Minecraft name has 3 to 16 letters, digits or underscores."; return; }
        if (!await ServerStoppedAsync()) return;
        // A fresh client with a 15-second timeout is used for each lookup. A timeout or network
        // error reaches RunAsync's status message.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Looks the name up on the public Minecraft profile service. Any status other than
        // success, such as for an unknown name, stops before ops.json is touched.
        using var response = await client.GetAsync("https://api.mojang.com/users/profiles/minecraft/" + Uri.EscapeDataString(name));
        if (!response.IsSuccessStatusCode) { _status.Text = $"Minecraft player '{name}' could not be verified. Check the exact player name."; return; }
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Mojang returns the UUID as 32 hex digits; ops.json holds it with hyphens.
        var uuid = Guid.ParseExact(document.RootElement.GetProperty("id").GetString()!, "N").ToString();
        // Any operator with the same UUID is removed first, so adding an existing operator again
        // replaces their level instead of duplicating the entry.
        _operators.RemoveAll(x => x.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase));
        // Stores the name as the profile service returns it, falling back to the typed name. The
        // new operator never bypasses the player limit.
        _operators.Add(new Operator(uuid, document.RootElement.GetProperty("name").GetString() ?? name, (int)_level.SelectedItem, false));
        SaveOperators();
        _player.Clear();
        _status.Text = $"{name} is now an operator of level {_level.SelectedItem}.";
    }

    // Registered servers

    private async Task ShowServersAsync()
    {
        // Profiles of this folder are grouped by ServerProfileStore.ServerKey, ignoring case. Each
        // ServerChoice gets the key, the group's first profile and all of the group's profiles.
        _choices = Profiles().GroupBy(ServerProfileStore.ServerKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ServerChoice(group.Key, group.First(), group.ToList())).ToList();
        // Each server's port is probed in turn, so the list appears only after every probe has
        // finished.
        foreach (var choice in _choices)
            choice.IsOnline = await MainWindow.IsServerListeningAsync(choice.Primary.Port);
        _servers.ItemsSource = _choices.Select(x => $"{x.Status}  •  {x.Display}").ToList();
        // Selects the first server, or clears the selection when there is none.
        _servers.SelectedIndex = _choices.Count > 0 ? 0 : -1;
    }

    private ServerChoice? ChosenServer()
    {
        // With nothing selected the index is -1, so Math.Max falls back to the first server.
        if (_choices.Count > 0) return _choices[Math.Max(0, _servers.SelectedIndex)];
        _status.Text = "This folder has no registered server yet. Save the server options (1. SERVER SETUP OPTIONS) first.";
        return null;
    }

    private async Task EditServerAsync()
    {
        if (ChosenServer() is not { } server) return;
        new ServerManagementEditorWindow(server) { Owner = this }.ShowDialog();
        // Reloads after the dialog closes, so edits and online state are current.
        await ShowServersAsync();
    }

    private async Task AddWorldAsync()
    {
        if (ChosenServer() is not { } server) return;
        var window = new AddWorldWindow(server) { Owner = this };
        // Appends the new profile to everything already stored, saves the list and closes the
        // dialog. Closing without Saved adds nothing.
        window.Saved += (_, _) =>
        {
            var profiles = ServerProfileStore.Load();
            profiles.Add(window.Profile!);
            ServerProfileStore.Save(profiles);
            window.Close();
        };
        window.ShowDialog();
        await ShowServersAsync();
    }

    private void OpenBackups()
    {
        // A registered server is required here, although the backups window receives only the
        // folder and the command callback.
        if (ChosenServer() is null) return;
        new ServerBackupsWindow(_folder, _command) { Owner = this }.ShowDialog();
    }
}
