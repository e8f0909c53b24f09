/*
 * Collects a world name, game mode and world type, then builds a new ServerProfile by copying the
 * server's primary profile with a fresh identity and those settings. The constructor lays out a
 * four-row form with the static helpers, and the button calls Save. Profile stays null until a
 * save passes validation, so callers should read it inside a Saved handler.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Bravidor.MinecraftServerMods;

/// <summary>Creates a validated second-or-later world profile.</summary>
public sealed class AddWorldWindow : DarkTemplateWindow
{
    private readonly ServerChoice _server;
    private readonly TextBox _name = new();
    private readonly ComboBox _game;
    private readonly ComboBox _type;
    public ServerProfile? Profile { get; private set; }
    public event EventHandler? Saved;

    public AddWorldWindow(ServerChoice server)
    {
        // Preselecting index 0 means a selection normally exists; Save still falls back to the
        // first value if none does.
        _game = new ComboBox { ItemsSource = new[] { "survival", "creative", "adventure", "spectator" }, SelectedIndex = 0 };
        _type = new ComboBox { ItemsSource = new[] { "Overworld", "Nether", "End" }, SelectedIndex = 0 };
        _server = server; Title = "BRAVIDOR-MC Server & GUI — Add World"; Width = 560; Height = 430; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = FormGrid(4); Add(root, 0, "World name (must be unique on this server)", _name); Add(root, 1, "Game mode", _game); Add(root, 2, "World type / dimension", _type);
        var save = Primary("ADD WORLD", (_, _) => Save()); Grid.SetRow(save, 3); root.Children.Add(save); Content = root;
    }
    private void Save()
    {
        var name = _name.Text.Trim();
        // Rejects blank or whitespace-only names and any character invalid in a file name, such as
        // '/'.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { Warn("Enter a valid world name."); return; }
        // The match ignores case, so "Alpha" clashes with an existing "alpha".
        if (_server.Worlds.Any(x => x.WorldName.Equals(name, StringComparison.OrdinalIgnoreCase))) { Warn($"A world named '{name}' already exists on this server. Choose a unique name."); return; }
        var primary = _server.Primary;
        var identity = $"{primary.Address}:{primary.Port}:{primary.Folder.ToLowerInvariant()}:{name.ToLowerInvariant()}";
        // The record copy keeps every other primary setting unchanged.
        Profile = primary with { Id = identity, WorldName = name, GameMode = _game.SelectedItem?.ToString() ?? "survival", WorldType = _type.SelectedItem?.ToString() ?? "Overworld" };
        Saved?.Invoke(this, EventArgs.Empty);
    }
    private void Warn(string text) => MessageBox.Show(this, text, "Check world details", MessageBoxButton.OK, MessageBoxImage.Warning);
    internal static Grid FormGrid(int rows) { var g = new Grid { Margin = new Thickness(22) }; for (var i = 0; i < rows; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); return g; }
    internal static void Add(Grid root, int row, string label, Control control) { var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 9) }; panel.Children.Add(new TextBlock { Text = label }); panel.Children.Add(control); Grid.SetRow(panel, row); root.Children.Add(panel); }
    internal static T Place<T>(Grid root, int row, T element) where T : UIElement { Grid.SetRow(element, row); root.Children.Add(element); return element; }
    /// <summary>
    /// A resource reference resolves the "PrimaryButton" style at runtime, so it follows later
    /// changes to that resource.
    /// </summary>
    internal static Button Primary(string text, RoutedEventHandler click) { var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 160, Margin = new Thickness(4) }; b.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton"); b.Click += click; return b; }
}
