/*
 * Keeps an editable list of approved player names that the list box shows directly, so every add,
 * remove or import appears at once. The owner reads the final list through Players after OK. Names
 * are added by hand through AddName, or in bulk from whitelist.json in the given folder through
 * ImportWhitelist. Both check names against ValidName and skip names already present, ignoring
 * case. Problems are shown in the status line instead of being thrown, and the window never writes
 * a file itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Edits the approved players: Minecraft names of 3 to 16 letters, digits or underscores, each
/// once ignoring case. Names can also be taken from the server's whitelist.json.
/// </summary>
public sealed class ApprovedPlayersWindow : DarkTemplateWindow
{
    /// <summary>
    /// Shared with ServerManagementWindow for operator names. The pattern is anchored at both ends,
    /// so "Steve_01" passes, while "ab" (two characters) and "Steve-01" (hyphen) fail.
    /// </summary>
    internal static readonly Regex ValidName = new("^[A-Za-z0-9_]{3,16}$");
    private readonly string _folder;
    /// <summary>
    /// A copy of the given players that the list box is bound to. Players returns this same
    /// collection, so it reflects every edit made in the window.
    /// </summary>
    private readonly ObservableCollection<string> _players;
    private readonly ListBox _list;
    private readonly TextBox _name = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };

    public IReadOnlyList<string> Players => _players;

    public ApprovedPlayersWindow(IEnumerable<string> players, string folder)
    {
        _folder = folder; _players = new(players); _list = new ListBox { ItemsSource = _players, Height = 220 };
        Title = "BRAVIDOR-MC Server & GUI — Approved Players"; Width = 560; Height = 580; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = AddWorldWindow.FormGrid(5);
        AddWorldWindow.Add(root, 0, "Approved players", _list);
        AddWorldWindow.Add(root, 1, "Minecraft name", _name);
        var actions = AddWorldWindow.Place(root, 2, new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center });
        actions.Children.Add(AddWorldWindow.Primary("ADD", (_, _) => AddName()));
        // REMOVE does nothing when no row is selected.
        actions.Children.Add(AddWorldWindow.Primary("REMOVE", (_, _) => { if (_list.SelectedItem is string name) _players.Remove(name); }));
        actions.Children.Add(AddWorldWindow.Primary("IMPORT WHITELIST", (_, _) => ImportWhitelist()));
        AddWorldWindow.Place(root, 3, _status);
        AddWorldWindow.Place(root, 4, AddWorldWindow.Primary("OK", (_, _) => DialogResult = true));
        Content = root;
    }

    private void AddName()
    {
        var name = _name.Text.Trim();
        if (!ValidName.IsMatch(name)) { _status.Text = "A Minecraft name has 3 to 16 letters, digits or underscores."; return; }
        // The name was trimmed first, so " Alex " is stored as "Alex". The duplicate check ignores
        // case, so "alex" is refused once "Alex" is approved.
        if (_players.Contains(name, StringComparer.OrdinalIgnoreCase)) { _status.Text = $"'{name}' is already approved."; return; }
        _players.Add(name);
        // The box and the status are cleared only after a successful add, so a refused name stays
        // in the box for correction.
        _name.Clear();
        _status.Text = "";
    }

    private void ImportWhitelist()
    {
        var path = Path.Combine(_folder, "whitelist.json");
        if (!File.Exists(path)) { _status.Text = "There is no whitelist.json in " + _folder; return; }
        // A root that is not an array, or a name that is not a string, makes the JSON API throw
        // InvalidOperationException. Malformed JSON throws JsonException. Both are reported in the
        // status below.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Entries without a "name", names failing ValidName and names already approved are
            // dropped. Distinct keeps the first of names that differ only in case. Example:
            // entries named "Alex", "alex" and "x" import only "Alex", and the status reads
            // "Imported 1 name".
            var names = document.RootElement.EnumerateArray()
                .Select(entry => entry.TryGetProperty("name", out var name) ? name.GetString() : null)
                .Where(name => name != null && ValidName.IsMatch(name) && !_players.Contains(name, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The query was materialized first, so the count in the status is exactly the number
            // of names added here.
            foreach (var name in names) _players.Add(name!);
            _status.Text = $"Imported {names.Count} name{(names.Count == 1 ? "" : "s")} from {path}.";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { _status.Text = "whitelist.json could not be read: " + ex.Message; }
    }
}
