using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Bravidor.MinecraftServerMods;

public partial class MainWindow : DarkTemplateWindow
{
    /// <summary>
    /// The last chosen folder is kept here as plain text. SaveServerFolder writes it and the
    /// constructor reads it back, falling back to a fixed folder when the file is missing or blank.
    /// </summary>
    private static readonly string SettingsPath = BravidorPaths.Minecraft("manager-server-folder.txt");
    /// <summary>
    /// Reviewed setup options are kept here as indented JSON. When this file loads, its folder and
    /// values override the folder read from SettingsPath.
    /// </summary>
    private static readonly string SetupOptionsPath = BravidorPaths.Minecraft("manager-server-options.json");

    // A hosting window may swap this window's content into its own Window and
    // set these. Standalone they stay null.
    public Action<UIElement, string>? HostNavigate { get; set; }
    public Action? HostBack { get; set; }
    /// <summary>
    /// Invoked at the end of a successful creation with the profile returned by
    /// ServerProfileStore.Upsert. Standalone it is null and the call is skipped.
    /// </summary>
    public Action<ServerProfile>? HostCreatedAndStart { get; set; }

    private readonly PaperService _paper = new();
    private readonly FabricService _fabric = new();
    /// <summary>
    /// Holds the Paper build last shown in VersionBox and is set only by LoadVersionsAsync.
    /// Creation asks the Paper service for a build again instead of reading this field.
    /// </summary>
    private PaperBuild? _selectedBuild;
    /// <summary>
    /// Holds the JAR paths from the last accepted file dialog. Each new selection replaces the
    /// list, and DeploySelectedPackages copies the files into mods or plugins during creation.
    /// </summary>
    private readonly List<string> _selectedModFiles = new();
    /// <summary>
    /// Null means the settings have not been reviewed. That blocks creation and seed previews until
    /// ConfigureServer_Click or SavePendingOptions stores a set.
    /// </summary>
    private ServerSetupOptions? _pendingOptions;
    /// <summary>
    /// Stops a second click from starting another run while an awaited creation is still in
    /// progress. The window itself is disabled only later, after the Java check.
    /// </summary>
    private bool _serverOperationInProgress;
    public MainWindow()
    {
        InitializeComponent();
        // Setting SelectedItem here raises RuntimeBox_SelectionChanged. IsLoaded is still false at
        // this point, so no version lookup starts before the Loaded handler runs.
        RuntimeBox.ItemsSource = new[] { "Fabric", "Paper" };
        RuntimeBox.SelectedItem = "Fabric";
        RemoveLegacyServerShortcut();
        var fallback = "C:\\BRAVIDOR\\Minecraft Server";
        // Example: a settings file holding only whitespace trims to empty, and the next line then
        // restores the fallback folder.
        ServerFolderBox.Text = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath).Trim() : fallback;
        if (string.IsNullOrWhiteSpace(ServerFolderBox.Text)) ServerFolderBox.Text = fallback;
        var eulaPath = Path.Combine(ServerFolderBox.Text, "eula.txt");
        // The box is checked only when eula.txt in that folder contains eula=true in any letter
        // case. Loaded options below can override it.
        EulaBox.IsChecked = File.Exists(eulaPath) && File.ReadAllText(eulaPath).Contains("eula=true", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(SetupOptionsPath))
            {
                // A null result leaves the window on the folder-file values. Malformed JSON or a
                // failed read lands in the catch and is only logged.
                _pendingOptions = JsonSerializer.Deserialize<ServerSetupOptions>(File.ReadAllText(SetupOptionsPath));
                if (_pendingOptions != null)
                {
                    ServerFolderBox.Text = _pendingOptions.Folder;
                    MinMemoryBox.Text = _pendingOptions.MinMemory.ToString();
                    MaxMemoryBox.Text = _pendingOptions.MaxMemory.ToString();
                    EulaBox.IsChecked = _pendingOptions.AcceptedEula;
                    // Assigning Runtime may change the selection and relabel the mods button. The
                    // version lookup still waits for Loaded.
                    RuntimeBox.SelectedItem = _pendingOptions.Runtime;
                    ShowSetupSummary(_pendingOptions);
                }
            }
        }
        catch (Exception ex) { Write("Saved server options could not be loaded: " + ex.Message); }
        // Registered servers are listed before the version lookup, so the list appears even when
        // the network call is slow or fails.
        Loaded += async (_, _) => { RefreshRegisteredServers(); await LoadVersionsAsync(); };
    }
    public void PrepareNewServer(string folder)
    {
        // Clearing the reviewed options makes SetupServer_Click refuse to create until the user
        // opens Settings for this folder.
        _pendingOptions = null;
        // GetFullPath makes a relative folder absolute against the current directory before the
        // folder is shown and saved.
        ServerFolderBox.Text = Path.GetFullPath(folder);
        MinMemoryBox.Text = "4";
        MaxMemoryBox.Text = "4";
        RuntimeBox.SelectedItem = "Fabric";
        EulaBox.IsChecked = false;
        SetupSummaryText.Text =
            "Server settings have not been reviewed yet. Open Settings before creating the server.";
        // Persists the new folder so a restart reopens it. The options JSON is left as it is, and
        // if it still exists it overrides this folder at the next start.
        SaveServerFolder();
    }

    public void OpenConfiguration()
    {
        // Reuses the click handler, so the hosted-or-modal choice made there applies here as well.
        ConfigureServer_Click(this, new RoutedEventArgs());
    }

    private void OpenServerGui_Click(object sender, RoutedEventArgs e)
    {
        // The server may be created for the first time before its runtime
        // has been installed, so resolve the runtime before checking for it.
        var selectedRuntime = _pendingOptions?.Runtime ??
                              RuntimeBox.SelectedItem?.ToString() ??
                              "Fabric";
        // Only the JAR name for the selected runtime is checked. Example: with Paper selected and
        // only fabric-server-launch.jar in the folder, the not-installed message is still shown.
        string runtimeFile =
            selectedRuntime.Equals("Fabric", StringComparison.OrdinalIgnoreCase)
                ? "fabric-server-launch.jar"
                : "paper.jar";

        if (!File.Exists(Path.Combine(Folder, runtimeFile)))
        {
            MessageBox.Show(this,
                "Create or import the server runtime first. BRAVIDOR-MC Server & GUI will then manage it.",
                "Server runtime not installed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Three locations are tried in order: beside this executable, a sibling folder one level
        // up, and under Program Files. GetFullPath collapses the ".." before File.Exists runs.
        var gui = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "BRAVIDOR-MC Server & GUI.exe"),
            Path.Combine(AppContext.BaseDirectory, "..", "BRAVIDOR-MC Server & GUI", "BRAVIDOR-MC Server & GUI.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BRAVIDOR", "BRAVIDOR-MC Server & GUI", "BRAVIDOR-MC Server & GUI.exe")
        }.Select(Path.GetFullPath).FirstOrDefault(File.Exists);

        if (gui is null)
        {
            MessageBox.Show(this,
                "BRAVIDOR-MC Server & GUI is not installed. Install or publish the app, then try again.",
                "BRAVIDOR-MC Server & GUI missing",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Without reviewed options, a set rebuilt from server.properties and the boxes is
        // registered instead, so the launched app finds a profile for this folder either way.
        var profile = ServerProfileStore.Upsert(_pendingOptions ?? ReadSetupOptions());

        // The profile Id is quoted on the command line for the other app. Shell execution starts
        // it as a separate process that this window does not wait for.
        Process.Start(new ProcessStartInfo(gui, $"--server-id \"{profile.Id}\"")
        {
            UseShellExecute = true
        });
    }

    private void ShowModalHidden(Window window)
    {
        // This window is hidden for the life of the modal child. The finally block brings it back
        // even when the child throws.
        Hide();
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try { window.ShowDialog(); }
        finally
        {
            Show();
            Activate();
        }
    }

    private void ResourceEditor_Click(object sender, RoutedEventArgs e) => ShowModalHidden(new ResourcePackEditorWindow(Folder));

    private void Eulas_Click(object sender, RoutedEventArgs e)
    {
        ShowModalHidden(new EulaCenterWindow(Folder));
        // eula.txt is read again after the child closes because that window may have written it.
        // EulaBox follows the file in both directions.
        var eula = File.Exists(Path.Combine(Folder, "eula.txt")) && File.ReadAllText(Path.Combine(Folder, "eula.txt")).Contains("eula=true", StringComparison.OrdinalIgnoreCase);
        EulaBox.IsChecked = eula;
        // Only acceptance is copied into the saved options, so a file without eula=true leaves
        // AcceptedEula unchanged. The with expression builds a modified copy, and
        // SavePendingOptions also rewrites eula.txt.
        if (eula && _pendingOptions != null)
            SavePendingOptions(_pendingOptions with { AcceptedEula = true });
    }

    /// <summary>
    /// Plugins and Permissions open the same window on the current folder and differ only in the
    /// second argument.
    /// </summary>
    private void Plugins_Click(object sender, RoutedEventArgs e) => ShowModalHidden(new ServerManagementWindow(Folder, true, null, null));

    private void Permissions_Click(object sender, RoutedEventArgs e) => ShowModalHidden(new ServerManagementWindow(Folder, false, null, null));

    private void RefreshRegisteredServers_Click(object sender, RoutedEventArgs e) => RefreshRegisteredServers();

    private void RefreshRegisteredServers()
    {
        // The selected Id is remembered so the same server stays selected after the list is
        // rebuilt.
        var previous = (RegisteredServerBox.SelectedItem as ServerProfile)?.Id;
        // Profiles whose folder is gone are dropped unless they are marked local. Among profiles
        // that share a ServerKey, compared without case, the first in load order is kept. Example:
        // two entries for one folder with different Ids collapse to whichever one Load returned
        // first.
        var servers = ServerProfileStore.Load()
            .Where(server => server.IsLocal || Directory.Exists(server.Folder))
            .GroupBy(ServerProfileStore.ServerKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        RegisteredServerBox.ItemsSource = servers;
        // FirstOrDefault gives null when the previous Id is gone, which clears the selection and
        // lets the next step pick the first server.
        RegisteredServerBox.SelectedItem = servers.FirstOrDefault(server => server.Id.Equals(previous, StringComparison.OrdinalIgnoreCase));
        if (RegisteredServerBox.SelectedIndex < 0 && servers.Count > 0)
            RegisteredServerBox.SelectedIndex = 0;

        Write(servers.Count == 0
            ? "No registered servers were found. Create a server or register one in BRAVIDOR-MC Server & GUI."
            : $"Loaded {servers.Count} registered server{(servers.Count == 1 ? "" : "s")} for mod management.");
    }

    private void ManageRegisteredServer_Click(object sender, RoutedEventArgs e)
    {
        if (RegisteredServerBox.SelectedItem is not ServerProfile profile)
        {
            MessageBox.Show(this, "Choose a registered server first.", "Select a server", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The folder is checked again here because it can vanish after the list was built.
        if (string.IsNullOrWhiteSpace(profile.Folder) || !Directory.Exists(profile.Folder))
        {
            MessageBox.Show(
                this,
                "The server folder is not accessible:\n\n" + profile.Folder,
                "Server folder unavailable",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Passes the profile's own runtime rather than the one selected in this window.
        ShowModalHidden(new ServerManagementWindow(profile.Folder, true, null, profile.Runtime));
    }
    private async Task LoadVersionsAsync()
    {
        // Any failure, network errors included, is caught below. The catch puts a fixed version
        // into VersionBox and logs the message, so the box ends with exactly one entry on every
        // path.
        try
        {
            // The combo box decides which service is asked, and a null selection is treated as
            // Fabric.
            if ((RuntimeBox.SelectedItem?.ToString() ?? "Fabric") == "Fabric")
            {
                var fabricBuild = await _fabric.GetNewestStableAsync();
                VersionBox.ItemsSource = new[] { fabricBuild.GameVersion };
                VersionBox.SelectedIndex = 0;
                Write($"Newest stable Fabric support: Minecraft {fabricBuild.GameVersion}, Loader {fabricBuild.LoaderVersion}.");
            }
            else
            {
                _selectedBuild = await _paper.GetNewestSupportedStableAsync();
                VersionBox.ItemsSource = new[] { _selectedBuild.Version };
                VersionBox.SelectedIndex = 0; Write($"Newest stable Paper support: Minecraft {_selectedBuild.Version}, Paper build {_selectedBuild.Build}.");
            }
        }
        catch (Exception ex) { VersionBox.ItemsSource = new[] { "26.2" }; VersionBox.SelectedIndex = 0; Write("Version check unavailable: " + ex.Message); }
    }
    /// <summary>
    /// The null check covers the event firing before SelectModsButton is assigned. The IsLoaded
    /// test keeps selection changes made during construction from starting lookups.
    /// </summary>
    private async void RuntimeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (SelectModsButton != null) SelectModsButton.Content = (RuntimeBox.SelectedItem?.ToString() ?? "Fabric") == "Fabric" ? "Select Mods..." : "Select Plugins..."; if (IsLoaded) await LoadVersionsAsync(); }
    private void SelectMods_Click(object sender, RoutedEventArgs e)
    {
        // The preference may contain %VAR% references, which are expanded before the path is made
        // absolute. The folder is created so the dialog can open in it.
        string finishedRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(BravidorAppServices.Preferences.FinishedModsRoot));
        Directory.CreateDirectory(finishedRoot);
        string runtime = RuntimeBox.SelectedItem?.ToString() ?? "Fabric";
        var dialog = new OpenFileDialog
        {
            Title = "Select " + runtime + " JARs for the new server",
            InitialDirectory = finishedRoot,
            Filter = "Minecraft JAR files (*.jar)|*.jar",
            Multiselect = true,
            CheckFileExists = true
        };
        // Cancelling returns before Clear, so the earlier selection survives.
        if (dialog.ShowDialog(this) != true) return;
        // A new selection replaces the previous one rather than adding to it.
        _selectedModFiles.Clear();
        _selectedModFiles.AddRange(dialog.FileNames);
        SelectedModsText.Text = $"{_selectedModFiles.Count} selected: {string.Join(", ", _selectedModFiles.Select(Path.GetFileName))}";
        Write($"Selected {_selectedModFiles.Count} {runtime} package{(_selectedModFiles.Count == 1 ? "" : "s")} for {Folder}.");
    }
    /// <summary>
    /// Read fresh from the text box on every use, so each caller sees the current entry. An empty
    /// box makes GetFullPath throw, which is why Browse_Click tests the text first and
    /// SaveServerFolder catches.
    /// </summary>
    private string Folder => Path.GetFullPath(Environment.ExpandEnvironmentVariables(ServerFolderBox.Text.Trim()));
    /// <summary>
    /// Each message gets a local long-time stamp, and the log scrolls to its newest line.
    /// </summary>
    private void Write(string text) { LogBox.AppendText($"[{DateTime.Now:T}] {text}\n"); LogBox.ScrollToEnd(); }
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(BravidorPaths.MinecraftServers);

        // The Windows Forms folder dialog is disposed when the method ends. It opens on the
        // current folder when that folder exists, otherwise on the servers root created above.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the Minecraft server install folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = !string.IsNullOrWhiteSpace(ServerFolderBox.Text) && Directory.Exists(Folder) ? Folder : BravidorPaths.MinecraftServers
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        // The chosen path is persisted immediately and normalized by SaveServerFolder.
        ServerFolderBox.Text = dialog.SelectedPath;
        SaveServerFolder();
    }
    /// <summary>
    /// Typed edits are persisted when the box loses focus.
    /// </summary>
    private void ServerFolderBox_LostFocus(object sender, RoutedEventArgs e) => SaveServerFolder();
    private void SaveServerFolder()
    {
        try
        {
            // Storing the normalized path and writing it back to the box turns a relative or %VAR%
            // entry into the absolute form used everywhere else.
            string folder = Folder;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, folder);
            ServerFolderBox.Text = folder;
        }
        catch (Exception ex) { Write("The selected server folder could not be saved: " + ex.Message); }
    }
    private async Task<bool> EnsureJavaAsync(int required)
    {
        // Only the highest major found among the candidates matters. Example: with Java 17 found
        // and 21 required, the user is asked before anything is installed.
        var (major, _) = await GetJavaAsync();
        if (major >= required) { Write($"Java {major} satisfies the Java {required} requirement."); return true; }
        // A major of 0 is the value GetJavaAsync returns when no Java was found.
        string existing = major == 0 ? "Java was not detected." : $"Java {major} is installed.";
        if (MessageBox.Show(this, $"{existing}\n\nPaper for Minecraft {VersionBox.Text} requires Java {required}. Install Eclipse Temurin Java {required} now? Windows may request administrator approval.",
            $"Install Java {required}", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            Write($"Paper installation canceled because the required Java version was not installed.");
            return false;
        }
        // Native error 1223 is the Windows code for a cancelled operation, which is how a declined
        // elevation prompt surfaces. It is logged as a cancel rather than a failure.
        try
        {
            Write($"Starting the trusted Eclipse Adoptium Java {required} installer...");
            // winget runs elevated through the runas verb, which needs shell execution. A null
            // from Process.Start is turned into an exception handled below.
            using var process = Process.Start(new ProcessStartInfo("winget",
                $"install --id EclipseAdoptium.Temurin.{required}.JDK -e --source winget --accept-package-agreements --accept-source-agreements")
                { UseShellExecute = true, Verb = "runas" }) ?? throw new InvalidOperationException("Windows Package Manager could not be started.");
            await process.WaitForExitAsync();
            // A nonzero exit ends the method here, before any server file is touched.
            if (process.ExitCode != 0) { Write($"Java installer exited with code {process.ExitCode}. No server files were changed."); return false; }
            // Detection runs again because the new JDK counts only once it answers -version. The
            // candidate list also scans the install folder, not only PATH.
            var updated = await GetJavaAsync();
            if (updated.Major < required) { Write($"Java installation finished, but Java {required} could not yet be verified. Paper was not installed."); return false; }
            Write($"Java {updated.Major} installation completed and was verified.");
            return true;
        }
        catch (System.ComponentModel.Win32Exception win) when (win.NativeErrorCode == 1223) { Write("Java installation was canceled."); return false; }
        catch (Exception ex) { Write("Java installation could not start: " + ex.Message); return false; }
    }
    private void ConfigureServer_Click(object sender, RoutedEventArgs e)
    {
        // The editor opens on the reviewed options, or on a set read from the folder's files when
        // none have been reviewed yet.
        var editor = new ServerSetupWindow(_pendingOptions ?? ReadSetupOptions());
        if (HostNavigate is Action<UIElement, string> nav)
        {
            // Hosted: show the same content in the host's single window.
            var hosted = editor.DetachForHosting(options =>
            {
                // In hosted mode, saving and cancelling both return through HostBack, and only
                // saving stores the options.
                SavePendingOptions(options);
                Write("Server setup options saved. No world or server runtime was generated.");
                HostBack?.Invoke();
            }, () => HostBack?.Invoke());
            nav(hosted, "SERVER SETTINGS");
            return;
        }

        // Standalone mode uses the same hide-and-restore pattern as ShowModalHidden but keeps the
        // dialog result.
        Hide();
        bool? result;
        try
        {
            editor.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            result = editor.ShowDialog();
        }
        finally { Show(); Activate(); }

        // Only an accepted dialog with non-null Options is saved. Closing or cancelling changes
        // nothing.
        if (result != true || editor.Options is not { } options) return;

        SavePendingOptions(options);
        Write("Server setup options saved. No world or Paper server was generated. Review seed previews or continue with step 2 when ready.");
    }
    private async void SeedLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Previews start a server runtime, so both reviewed options and an accepted EULA are
        // required first.
        if (_pendingOptions == null || !_pendingOptions.AcceptedEula)
        {
            MessageBox.Show(this, "Complete 1. SERVER SETUP OPTIONS first so BRAVIDOR knows the world-generation settings and has your explicit EULA confirmation.", "Server setup required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // A Paper build is used for previews whatever runtime the server itself will use.
            var build = await _paper.GetNewestSupportedStableAsync();
            if (!await EnsureJavaAsync(RequiredJavaMajor(build.Version))) return;
            // There is one preview runtime per game version under the shared SeedPreviews folder,
            // apart from the server folder, so previews do not write into the real world.
            var previewRuntime = Path.Combine(BravidorPaths.Minecraft("SeedPreviews"), "Runtime", build.Version);
            Directory.CreateDirectory(previewRuntime);
            // Installation is skipped when the build already present matches.
            if (!PaperService.IsInstalledBuildCurrent(build, previewRuntime))
            {
                Write("Preparing the isolated Paper seed-preview runtime. The actual server world is not being created.");
                await _paper.InstallAsync(build, previewRuntime);
            }
            // eula.txt is written on every opening, carrying over the acceptance checked above.
            await File.WriteAllTextAsync(Path.Combine(previewRuntime, "eula.txt"),
                "# Reuses the user's explicit EULA acceptance from Server Setup Options\neula=true\n");
            // The dialog is owned rather than hidden, so this window stays visible behind it.
            var dialog = new SeedAssistantWindow(_pendingOptions.Seed, previewRuntime) { Owner = this };
            // A blank seed from the dialog is ignored, so the saved seed changes only on an
            // explicit choice.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedSeed))
            {
                SavePendingOptions(_pendingOptions with { Seed = dialog.SelectedSeed });
                Write("Selected seed " + dialog.SelectedSeed + " was saved to the reviewed server options.");
            }
        }
        catch (Exception ex)
        {
            Write("Seed previews could not open: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Seed previews unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void SavePendingOptions(ServerSetupOptions options)
    {
        // The field is replaced first, so later steps, and handlers raised by the box assignments,
        // see the new set.
        _pendingOptions = options;
        Directory.CreateDirectory(Path.GetDirectoryName(SetupOptionsPath)!);
        // Errors from writing the JSON are not caught here and reach the caller.
        File.WriteAllText(SetupOptionsPath, JsonSerializer.Serialize(options, new JsonSerializerOptions { WriteIndented = true }));
        // Acceptance writes eula.txt into the server folder. A false value never deletes or
        // rewrites an existing file.
        if (options.AcceptedEula)
        {
            Directory.CreateDirectory(options.Folder);
            File.WriteAllText(Path.Combine(options.Folder, "eula.txt"), "# Accepted explicitly through BRAVIDOR server setup\neula=true\n");
        }
        // Registers or updates the profile, so the registered-server list and the other app read
        // the same settings.
        ServerProfileStore.Upsert(options);
        ServerFolderBox.Text = options.Folder;
        MinMemoryBox.Text = options.MinMemory.ToString();
        MaxMemoryBox.Text = options.MaxMemory.ToString();
        EulaBox.IsChecked = options.AcceptedEula;
        // Assigning the runtime may raise RuntimeBox_SelectionChanged and, once loaded, a new
        // version lookup.
        RuntimeBox.SelectedItem = options.Runtime;
        // The folder file is also persisted, so the next start opens this folder even without the
        // options JSON.
        SaveServerFolder();
        ShowSetupSummary(options);
    }
    private void ShowSetupSummary(ServerSetupOptions options)
    {
        // Example: a blank seed shows as random, and a true Whitelist shows as on.
        SetupSummaryText.Text =
            $"Ready: {options.WorldName} • seed {(string.IsNullOrWhiteSpace(options.Seed) ? "random" : options.Seed)} • {options.LevelType} • {options.GameMode}/{options.Difficulty} • {options.MaxPlayers} players • port {options.Port} • whitelist {(options.Whitelist ? "on" : "off")}. Step 2 will generate and start the server.";
    }
    private async void SetupServer_Click(object sender, RoutedEventArgs e)
    {
        if (_serverOperationInProgress)
        {
            Write("Create/check/start is already running. Please wait for it to finish.");
            return;
        }

        if (_pendingOptions == null)
        {
            MessageBox.Show(this, "Complete 1. SERVER SETUP OPTIONS before creating the world. Nothing has been generated.", "Server setup required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The flag is set only after the checks above, so a refused click leaves no stale flag.
        // The finally clears it even when creation throws.
        _serverOperationInProgress = true;

        try
        {
            await CheckInstallRepairServerAsync(_pendingOptions);
        }
        finally
        {
            _serverOperationInProgress = false;
        }
    }
    private async Task CheckInstallRepairServerAsync(ServerSetupOptions options)
    {
        // The boxes are filled from the options first because Folder, EulaBox and the script's
        // memory values later in the run come from these controls. After SaveServerFolder, Folder
        // resolves to options.Folder in absolute form.
        ServerFolderBox.Text = options.Folder;
        MinMemoryBox.Text = options.MinMemory.ToString();
        MaxMemoryBox.Text = options.MaxMemory.ToString();
        EulaBox.IsChecked = options.AcceptedEula;
        SaveServerFolder();

        try
        {
            if (await IsServerListeningAsync(options.Port))
            {
                Write($"A Minecraft server is already running on port {options.Port}. Configuration was not changed and a second server was not started.");
                MessageBox.Show(this, $"A server is already running on port {options.Port}.\n\nOpen BRAVIDOR-MC Server & GUI to manage it, or shut it down safely before changing its configuration.", "Server already running", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            bool isFabric = string.Equals(options.Runtime, "Fabric", StringComparison.OrdinalIgnoreCase);
            // Fabric is looked up for the game version now in VersionBox, Paper for its newest
            // supported stable build. Only one of the two results is non-null.
            var fabricBuild = isFabric ? await _fabric.GetNewestStableAsync(VersionBox.Text) : null;
            var build = isFabric ? null : await _paper.GetNewestSupportedStableAsync();
            // build is non-null here, because fabricBuild is null only in the Paper case.
            var version = fabricBuild?.GameVersion ?? build!.Version;
            VersionBox.ItemsSource = new[] { version };
            VersionBox.SelectedIndex = 0;
            // Example: version 1.21.4 gives Java 21 through RequiredJavaMajor.
            var requiredJava = RequiredJavaMajor(version);
            Write(isFabric
                ? $"Latest stable: Fabric Loader {fabricBuild!.LoaderVersion} for Minecraft {version}; requires Java {requiredJava}."
                : $"Latest stable: Paper {version} build {build!.Build}; requires Java {requiredJava}.");
            // The Java check runs while the window is still enabled so its prompt can be answered.
            // Disabling comes next, and the finally re-enables the window.
            if (!await EnsureJavaAsync(requiredJava)) return;
            IsEnabled = false;
            // Properties and the whitelist are written and verified before any runtime is
            // installed, so a verification failure stops creation without a new JAR.
            await WriteAndVerifyServerPropertiesAsync(options);
            if (isFabric)
            {
                // Installation is skipped when the build in the folder is already current.
                // Otherwise the returned install path is logged.
                if (FabricService.IsInstalledBuildCurrent(fabricBuild!, Folder))
                    Write($"Fabric Loader {fabricBuild!.LoaderVersion} is already installed and current.");
                else
                    Write("Installed the Fabric server launcher at " + await _fabric.InstallAsync(fabricBuild!, Folder) + ".");

                Directory.CreateDirectory(Path.Combine(Folder, "mods"));
                // Fabric receives the selected packages in mods. Paper receives them in plugins
                // below, after the bundled statistics plugin.
                DeploySelectedPackages(Folder, "mods");
            }
            else
            {
                if (PaperService.IsInstalledBuildCurrent(build!, Folder))
                    Write($"Paper {build!.Version} build {build.Build} is already installed and current.");
                else
                    Write("Installed Paper at " + await _paper.InstallAsync(build!, Folder) + ".");

                InstallPlayerStatsPlugin();
                DeploySelectedPackages(Folder, "plugins");
            }
            // Java is detected again so the start script names the newest Java found, which may be
            // the one just installed.
            var java = (await GetJavaAsync()).Path;
            await CreateStartAssetsAsync(options.MinMemory, options.MaxMemory, java, options.Runtime);
            Write("Server creation completed successfully with " + options.Runtime + ".");
            // Clearing ReplaceExistingWorld after success stops a later run from moving the new
            // world into a backup again.
            if (options.ReplaceExistingWorld)
                SavePendingOptions(options with { ReplaceExistingWorld = false });

            Write(isFabric
                ? _selectedModFiles.Count == 0
                    ? "Fabric is ready. No mods were selected; use Manage Mods whenever you are ready to add them."
                    : $"Fabric is ready with {_selectedModFiles.Count} selected mod{(_selectedModFiles.Count == 1 ? "" : "s")} installed. Matching client JARs are required."
                : "Paper is ready. Open BRAVIDOR-MC Server & GUI to manage plugins and players.");

            HostCreatedAndStart?.Invoke(ServerProfileStore.Upsert(options));
        }
        catch (Exception ex)
        {
            Write("Server operation stopped safely: " + ex.Message);
        }
        finally { IsEnabled = true; }
    }
    private void DeploySelectedPackages(string serverFolder, string destinationName)
    {
        // An empty selection does nothing and writes no log line.
        if (_selectedModFiles.Count == 0) return;
        var destination = Path.Combine(serverFolder, destinationName);
        Directory.CreateDirectory(destination);
        // The timestamp is taken once per call, so all packages replaced in one run share one
        // backup folder. That folder is created only when a file is actually overwritten.
        var backupRoot = Path.Combine(serverFolder, ".bravidor-backups", destinationName, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        int installed = 0;

        foreach (var source in _selectedModFiles)
        {
            // A missing or non-JAR path throws. Packages earlier in the list are already installed
            // by then, and the caller's catch ends the creation run.
            if (!File.Exists(source) || !Path.GetExtension(source).Equals(".jar", StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("A selected mod JAR is no longer available.", source);

            var target = Path.Combine(destination, Path.GetFileName(source));
            if (File.Exists(target))
            {
                Directory.CreateDirectory(backupRoot);
                // Example: selecting a.jar when mods\a.jar exists copies the old file into the
                // timestamped backup folder first.
                File.Copy(target, Path.Combine(backupRoot, Path.GetFileName(target)), true);
            }

            // Copying to a staged name and then moving it over the target replaces the file by a
            // rename, so the target name never holds a half-copied JAR.
            var staged = target + ".bravidor-new";
            File.Copy(source, staged, true);
            File.Move(staged, target, true);
            installed++;
        }

        Write($"Installed {installed} selected package{(installed == 1 ? "" : "s")} into {destination} before server start.");
    }
    private void InstallPlayerStatsPlugin()
    {
        // The plugin ships beside the application. When it is missing, the exception ends Paper
        // creation through the caller's catch.
        var source = Path.Combine(AppContext.BaseDirectory, "Assets", "BRAVIDORPlayerStats.jar");
        if (!File.Exists(source))
            throw new FileNotFoundException("The bundled BRAVIDOR player-statistics plugin is missing. Repair the Install Minecraft Server application.", source);

        var plugins = Path.Combine(Folder, "plugins");
        Directory.CreateDirectory(plugins);
        var destination = Path.Combine(plugins, "BRAVIDORPlayerStats.jar");
        // A full byte comparison decides whether the plugin is current. A match skips the copy and
        // leaves the file untouched.
        if (File.Exists(destination) &&
            File.ReadAllBytes(destination).AsSpan().SequenceEqual(File.ReadAllBytes(source)))
        {
            Write("BRAVIDOR player statistics plugin is already current.");
            return;
        }
        // The replaced plugin is kept once as .previous, and each later update overwrites that
        // copy.
        if (File.Exists(destination)) File.Copy(destination, destination + ".previous", true);
        var staged = destination + ".bravidor-new";
        File.Copy(source, staged, true);
        File.Move(staged, destination, true);
        Write("Installed the BRAVIDOR player statistics plugin for /stats, saved coins, and TAB-list death counts.");
    }
    private ServerSetupOptions ReadSetupOptions()
    {
        // Missing keys, or a missing file, fall back to the defaults given in the calls below.
        var values = ReadProperties(Path.Combine(Folder, "server.properties"));
        string S(string key, string fallback) => values.TryGetValue(key, out var v) ? v : fallback;
        // Integer and boolean parsing fall back on empty or malformed text. bool.TryParse accepts
        // true and false in any letter case.
        int I(string key, int fallback) => int.TryParse(S(key, ""), out var v) ? v : fallback;
        bool B(string key, bool fallback) => bool.TryParse(S(key, ""), out var v) ? v : fallback;
        bool eula = File.Exists(Path.Combine(Folder, "eula.txt")) && File.ReadAllText(Path.Combine(Folder, "eula.txt")).Contains("eula=true", StringComparison.OrdinalIgnoreCase);
        var approvedPath = Path.Combine(Folder, "bravidor-approved-players.json");
        IReadOnlyList<string> approved = Array.Empty<string>();
        // A missing, unreadable or malformed approved-players file yields an empty list instead of
        // failing the whole read.
        try { if (File.Exists(approvedPath)) approved = JsonSerializer.Deserialize<string[]>(File.ReadAllText(approvedPath)) ?? Array.Empty<string>(); } catch { }
        // Memory comes from the boxes with 4 as the fallback, and the runtime comes from the combo
        // box. The other values come from server.properties.
        return new ServerSetupOptions(
            Folder, S("motd", "A BRAVIDOR Minecraft Server"), S("level-name", "world"), S("level-seed", ""), S("level-type", "minecraft:normal"), S("generator-settings", "{}"),
            S("gamemode", "survival"), S("difficulty", "easy"), I("max-players", 20), I("server-port", 25565), S("server-ip", ""),
            int.TryParse(MinMemoryBox.Text, out var min) ? min : 4, int.TryParse(MaxMemoryBox.Text, out var max) ? max : 4,
            I("view-distance", 10), I("simulation-distance", 10), I("spawn-protection", 16), B("online-mode", true), B("white-list", false),
            B("enforce-whitelist", false), B("force-gamemode", false), B("allow-flight", false), B("hardcore", false), B("generate-structures", true),
            B("log-ips", true), eula, approved, false, RuntimeBox.SelectedItem?.ToString() ?? "Fabric");
    }
    private async Task WriteAndVerifyServerPropertiesAsync(ServerSetupOptions options)
    {
        Directory.CreateDirectory(options.Folder);
        var levelPath = Path.Combine(options.Folder, options.WorldName);
        // When replacement is requested, the current world folder is moved, not deleted, into a
        // timestamped backup. The server can then generate a new world under the same name.
        if (options.ReplaceExistingWorld && Directory.Exists(levelPath))
        {
            var backup = Path.Combine(options.Folder, ".bravidor-backups", "Worlds", DateTime.Now.ToString("yyyyMMdd-HHmmss"), options.WorldName);
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!); Directory.Move(levelPath, backup);
            Write("Existing world moved to recoverable backup: " + backup);
        }
        // The upsert supplies the RCON port and password written below, keeping them in line with
        // the stored profile.
        var profile = ServerProfileStore.Upsert(options);
        // Existing keys are read first and only the managed ones are overwritten, so settings this
        // code does not set survive the rewrite.
        var values = ReadProperties(Path.Combine(options.Folder, "server.properties"));
        values["motd"] = options.Motd; values["level-name"] = options.WorldName; values["level-seed"] = options.Seed;
        values["level-type"] = options.LevelType; values["generator-settings"] = options.GeneratorSettings; values["gamemode"] = options.GameMode;
        values["difficulty"] = options.Difficulty; values["server-ip"] = options.ServerIp; values["pause-when-empty-seconds"] = "-1";
        // Lowercasing makes booleans read true and false, as the file expects. Numbers are
        // unaffected.
        void SetValue(string key, object value) => values[key] = value.ToString()!.ToLowerInvariant();
        // query.port is set to the same value as the game port.
        SetValue("max-players", options.MaxPlayers); SetValue("server-port", options.Port); SetValue("query.port", options.Port);
        SetValue("view-distance", options.ViewDistance); SetValue("simulation-distance", options.SimulationDistance); SetValue("spawn-protection", options.SpawnProtection);
        SetValue("online-mode", options.OnlineMode); SetValue("white-list", options.Whitelist); SetValue("enforce-whitelist", options.EnforceWhitelist);
        SetValue("force-gamemode", options.ForceGameMode); SetValue("allow-flight", options.AllowFlight); SetValue("hardcore", options.Hardcore); SetValue("generate-structures", options.GenerateStructures); SetValue("log-ips", options.LogIps);

        // RCON is enabled with the profile's credentials. The management server stays off, with a
        // fresh random 32-byte secret on every write.
        values["enable-rcon"] = "true";
        values["rcon.port"] = profile.RconPort.ToString();
        values["rcon.password"] = profile.RconPassword;
        values["broadcast-rcon-to-ops"] = "false";
        values["enable-jmx-monitoring"] = "false";
        values["management-server-enabled"] = "false";
        values["management-server-host"] = "localhost";
        values["management-server-port"] = "0";
        values["management-server-secret"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        values["management-server-tls-enabled"] = "true";
        var path = Path.Combine(options.Folder, "server.properties");
        // Keys are written in ordinal order after a comment header holding the write time in RFC
        // 1123 form. Both keys and values pass through EscapeProperty.
        await WritePropertiesWithRetryAsync(path,
            new[] { "# Minecraft server properties written and verified by BRAVIDOR", $"# {DateTime.Now:R}" }.Concat(
            values.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => EscapeProperty(x.Key) + "=" + EscapeProperty(x.Value))));
        // The file is read back through ReadProperties, and each listed key must equal the
        // intended value after the escape round trip. Example: a motd with a line break is written
        // with a space instead, so it differs and the run stops here.
        var verify = ReadProperties(path);
        foreach (var key in new[] { "motd", "level-name", "level-type", "generator-settings", "gamemode", "difficulty", "max-players", "server-port", "server-ip", "view-distance", "simulation-distance", "spawn-protection", "online-mode", "white-list", "enforce-whitelist", "force-gamemode", "pause-when-empty-seconds" })
            if (!verify.TryGetValue(key, out var v) || v != values[key]) throw new InvalidDataException($"BRAVIDOR could not verify server setting '{key}'. The server was not started.");
        // Approved players are handled only after the properties have been verified.
        await WriteApprovedPlayersAsync(options);
        Write("Wrote and verified the guided server configuration: " + path);
    }

    private static async Task WritePropertiesWithRetryAsync(
        string path,
        IEnumerable<string> lines)
    {
        // The full content is written to a staged sibling file first, so the real file is only
        // ever replaced by a move.
        string staged = path + ".bravidor-new";

        File.WriteAllLines(staged, lines);

        // Up to five move attempts are made, 300 ms apart, about 1.2 s of waiting in all, while
        // another process holds the file. Only IOException is retried. After the fifth failure the
        // staged file is removed and the explanation below is thrown.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                File.Move(staged, path, true);
                return;
            }
            catch (IOException)
            {
                if (attempt < 5) await Task.Delay(300);
            }
        }

        try { File.Delete(staged); }
        catch { }

        throw new IOException(
            $"BRAVIDOR could not update '{path}' because another program is using it. " +
            "Close the program holding server.properties, safely stop any running server, and try again.");
    }

    private async Task WriteApprovedPlayersAsync(ServerSetupOptions options)
    {
        // Names are deduplicated without regard to case and then sorted, so "Ab" and "ab" become
        // one entry.
        var names = options.ApprovedPlayers.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var approvedPath = Path.Combine(options.Folder, "bravidor-approved-players.json");
        await File.WriteAllTextAsync(approvedPath, JsonSerializer.Serialize(names, new JsonSerializerOptions { WriteIndented = true }));
        // With no names, the whitelist is emptied and no network request is made.
        if (names.Length == 0)
        {
            await File.WriteAllTextAsync(Path.Combine(options.Folder, "whitelist.json"), "[]");
            return;
        }
        // Lookups need online mode. In offline mode, any approved names make this throw before a
        // request is sent.
        if (!options.OnlineMode) throw new InvalidOperationException("BRAVIDOR approved-player lookup requires Verify Minecraft accounts to be enabled.");
        // One client with a 15-second timeout serves all the lookups.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var entries = new List<object>();
        // Every name must resolve before anything is replaced. A failed lookup throws and leaves
        // whitelist.json untouched, although bravidor-approved-players.json was already rewritten
        // above.
        foreach (var name in names)
        {
            // The name is escaped into the request path of the public Minecraft profile lookup.
            // Any non-success status aborts the whole update.
            using var response = await client.GetAsync("https://api.mojang.com/users/profiles/minecraft/" + Uri.EscapeDataString(name));
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Minecraft player '{name}' could not be verified. Check the exact player name; whitelist.json was not replaced.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var raw = document.RootElement.GetProperty("id").GetString() ?? throw new InvalidDataException($"Minecraft did not return a UUID for '{name}'.");
            if (raw.Length != 32) throw new InvalidDataException($"Minecraft returned an invalid UUID for '{name}'.");
            // The id arrives as 32 hex digits without dashes. Example:
            // 0123456789abcdef0123456789abcdef becomes 01234567-89ab-cdef-0123-456789abcdef.
            var uuid = $"{raw[..8]}-{raw[8..12]}-{raw[12..16]}-{raw[16..20]}-{raw[20..]}";
            entries.Add(new { uuid, name });
        }
        var whitelistPath = Path.Combine(options.Folder, "whitelist.json");
        var temp = whitelistPath + ".bravidor-new";
        // The whitelist uses the same staged write and move as server.properties.
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, whitelistPath, true);
        Write($"Verified and wrote {entries.Count} approved player(s) to {whitelistPath}");
    }
    private static Dictionary<string, string> ReadProperties(string path)
    {
        // Keys compare without case, and a key that appears again later in the file replaces the
        // earlier value.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return values;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with # or ! are treated as comments.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('!')) continue;
            // Only the first '=' separates key from value, and a line with no '=', or one starting
            // with '=', is skipped. Example: motd=a\=b gives the key motd and the value a=b.
            int split = line.IndexOf('=');
            if (split > 0) values[UnescapeProperty(line[..split].Trim())] = UnescapeProperty(line[(split + 1)..].Trim());
        }
        return values;
    }
    /// <summary>
    /// Backslashes are doubled first, so the escapes added afterwards for = and : are not doubled
    /// again. Line breaks become spaces so each entry stays on one line.
    /// </summary>
    private static string EscapeProperty(string value) => value.Replace("\\", "\\\\").Replace("\r", " ").Replace("\n", " ").Replace("=", "\\=").Replace(":", "\\:");
    /// <summary>
    /// The escapes are undone in reverse order, backslash last. Example: a:b escaped as a\:b reads
    /// back as a:b.
    /// </summary>
    internal static string UnescapeProperty(string value) => value.Replace("\\:", ":").Replace("\\=", "=").Replace("\\\\", "\\");
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Java archives (*.jar)|*.jar", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        // Precedence matches OpenServerGui_Click: reviewed options, then the combo box, then
        // Fabric.
        string runtime = _pendingOptions?.Runtime ?? RuntimeBox.SelectedItem?.ToString() ?? "Fabric";
        using (var zip = ZipFile.OpenRead(dialog.FileName))
        {
            // Both runtimes need a manifest. Only Paper is checked further, for its launcher main
            // class in the manifest text.
            var manifest = zip.GetEntry("META-INF/MANIFEST.MF") ?? throw new InvalidDataException("The selected file is not a runnable server JAR.");
            using var reader = new StreamReader(manifest.Open()); var text = reader.ReadToEnd();
            if (runtime == "Paper" && !text.Contains("io.papermc.paperclip.Main", StringComparison.Ordinal)) throw new InvalidDataException("The selected JAR is not a Paper runtime.");
        }
        Directory.CreateDirectory(Folder);
        string jarName = runtime == "Fabric" ? "fabric-server-launch.jar" : "paper.jar";
        var target = Path.Combine(Folder, jarName);
        // An existing runtime JAR is renamed with a timestamp suffix, so the copy that follows
        // never overwrites it and the earlier JAR stays recoverable.
        if (File.Exists(target)) File.Move(target, Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(jarName)}.rollback-{DateTime.Now:yyyyMMdd-HHmmss}.jar"));
        File.Copy(dialog.FileName, target);
        Write("Imported local JAR as " + target + ". It was not executed.");
    }
    /// <summary>
    /// Opens the shared servers root in Explorer, not the folder in ServerFolderBox, and creates it
    /// first so there is something to open.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    { Directory.CreateDirectory(BravidorPaths.MinecraftServers); Process.Start(new ProcessStartInfo("explorer.exe", BravidorPaths.MinecraftServers) { UseShellExecute = true }); }
    private bool TryReadMemory(out int min, out int max)
    {
        // The out parameters are assigned up front because a failed first TryParse skips the
        // second call, which would otherwise leave max unassigned.
        min = max = 0;
        // Example: 4 and 2 fail because max is below min, and 0 and 0 fail because min must be at
        // least 1.
        if (int.TryParse(MinMemoryBox.Text, out min) && int.TryParse(MaxMemoryBox.Text, out max) && min >= 1 && max >= min) return true;
        Write("Memory values must be whole GB values and maximum must be at least minimum.");
        MessageBox.Show(this, "Enter whole numbers for memory. Maximum memory must be equal to or greater than minimum memory.", "Check memory settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
    private async Task<string> CreateStartAssetsAsync(int min, int max, string javaPath, string runtime)
    {
        Directory.CreateDirectory(Folder);
        string eulaPath = Path.Combine(Folder, "eula.txt");
        bool fabric = string.Equals(runtime, "Fabric", StringComparison.OrdinalIgnoreCase);
        // Script and JAR names follow the runtime, so one folder can hold both scripts.
        string scriptPath = Path.Combine(Folder, fabric ? "start-fabric.cmd" : "start-paper.cmd");
        string jar = fabric ? "fabric-server-launch.jar" : "paper.jar";
        // eula.txt is rewritten with eula=true on every call whose options accept the EULA; the
        // caller mirrors that acceptance into EulaBox. Otherwise an existing file is left as it is.
        bool eula = EulaBox.IsChecked == true;
        if (eula) await File.WriteAllTextAsync(eulaPath, "# Accepted explicitly through Install Minecraft Server\neula=true\n");
        // Example: min 2 and max 6 with a detected Java give -Xms2G -Xmx6G -jar paper.jar nogui.
        // The Java path is quoted for spaces, and pause keeps the console open after the server
        // exits.
        await File.WriteAllTextAsync(scriptPath, $"@echo off\r\ntitle BRAVIDOR {runtime} Minecraft Server\r\n\"{javaPath}\" -Xms{min}G -Xmx{max}G -jar {jar} nogui\r\npause\r\n");
        // The legacy shortcut is removed again each time a script is written.
        Write("Created start script: " + scriptPath); RemoveLegacyServerShortcut();
        Write("The " + runtime + " start script is retained as a recovery tool inside the server folder.");
        Write(eula ? "Created EULA file: " + eulaPath + "." : "The Minecraft EULA is not accepted, so " + eulaPath + " was not written.");
        return scriptPath;
    }
    internal static async Task<bool> IsServerListeningAsync(int port)
    {
        // The connection is tried only on the loopback address with a 500 ms limit. Any failure,
        // refusal or timeout yields false.
        try { using var client = new TcpClient(); await client.ConnectAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromMilliseconds(500)); return true; }
        catch { return false; }
    }
    private static void RemoveLegacyServerShortcut()
    {
        // Both the local desktop and the OneDrive desktop are checked. Deletion errors are
        // ignored, so a locked shortcut stays without stopping the caller.
        foreach (var desktop in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Desktop") })
        { var link = Path.Combine(desktop, "BRAVIDOR Paper Minecraft Server.lnk"); if (File.Exists(link)) try { File.Delete(link); } catch { } }
    }
    private void WhatItDoes_Click(object sender, RoutedEventArgs e) => ShowModalHidden(new HelpSupportWindow("Minecraft Server Config", "Configure, install, update, and repair a Java Paper server."));
    private void About_Click(object sender, RoutedEventArgs e) => MessageBox.Show(this, "BRAVIDOR-MC Server & GUI\n\nCreated by BRAVIDOR.\nMinecraft server creation and configuration for Fabric and Paper runtimes.", "About", MessageBoxButton.OK, MessageBoxImage.Information);
    /// <summary>
    /// Returns the candidate with the highest major version, and on a tie the first one, so a java
    /// on PATH is chosen before a Temurin folder of the same major but not before a newer one.
    /// (0, "java") means nothing was detected, and the start script then calls plain java.
    /// </summary>
    private static async Task<(int Major, string Path)> GetJavaAsync()
    {
        (int Major, string Path) best = (0, "java");
        // Each candidate runs -version. A candidate that fails to start, or prints no version, is
        // skipped by the empty catch.
        foreach (var java in JavaCandidates()) try
            {
                var psi = new ProcessStartInfo(java, "-version") { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
                // Java prints its version banner to standard error, so that stream is read to its
                // end before waiting for exit.
                using var process = Process.Start(psi)!; var output = await process.StandardError.ReadToEndAsync(); await process.WaitForExitAsync();
                // Example: the output openjdk version "21.0.2" gives major 21.
                var match = System.Text.RegularExpressions.Regex.Match(output, "version \\\"(?<major>\\d+)");
                if (match.Success && int.TryParse(match.Groups["major"].Value, out var major) && major > best.Major) best = (major, java);
            }
            catch { }
        return best;
    }
    private static IEnumerable<string> JavaCandidates()
    {
        // The bare name resolves through PATH and is yielded first, which lets it win ties in
        // GetJavaAsync.
        yield return "java";
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Eclipse Adoptium");
        // Every java.exe below the install folder is yielded, ordered by path text descending, so
        // jdk-21 folders come before jdk-17 ones. The iterator is lazy, so the folder is scanned
        // only when GetJavaAsync reaches this point.
        if (Directory.Exists(root)) foreach (var file in Directory.EnumerateFiles(root, "java.exe", SearchOption.AllDirectories).OrderByDescending(path => path)) yield return file;
    }
    private static int RequiredJavaMajor(string version)
    {
        // A version starting with 26. is matched by prefix, before any parsing.
        if (version.StartsWith("26.", StringComparison.OrdinalIgnoreCase)) return 25;
        // Example: 1.20.4 gives 21, 1.18 gives 17, 1.16.5 gives 16, 1.16.4 gives 11, and 1.8 falls
        // through to 8.
        if (Version.TryParse(version, out var parsed))
        {
            if (parsed >= new Version(1, 20)) return 21;
            if (parsed >= new Version(1, 17)) return 17;
            if (parsed >= new Version(1, 16, 5)) return 16; if (parsed >= new Version(1, 12)) return 11;
        }
        // Text that Version cannot parse, such as a single number, also ends here.
        return 8;
    }
}
