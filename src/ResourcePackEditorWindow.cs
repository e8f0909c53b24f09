/*
 * Loads the four resource-pack values from server.properties in the given folder into the form,
 * unescaping each value as it is read. SAVE checks the values and writes them back through
 * ServerManagementEditorWindow.WriteProperties. Nothing is written until both the URL and the
 * SHA-1 pass their checks, so a failed check leaves the file as it was.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Edits the resource-pack keys of the server's server.properties and keeps every other line.
/// </summary>
public sealed class ResourcePackEditorWindow : DarkTemplateWindow
{
    private readonly string _folder;
    private readonly TextBox _url = new();
    private readonly TextBox _sha1 = new();
    private readonly TextBox _prompt = new();
    private readonly CheckBox _require = new() { Content = "Require the resource pack (players who decline are disconnected)" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };

    public ResourcePackEditorWindow(string folder)
    {
        _folder = folder; Title = "BRAVIDOR-MC Server & GUI — Resource Pack"; Width = 640; Height = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // MainWindow escapes ':' and '=' when it writes server.properties.
        string Read(string key) => MainWindow.UnescapeProperty(ServerManagementEditorWindow.ReadProperty(folder, key, ""));
        _url.Text = Read("resource-pack"); _sha1.Text = Read("resource-pack-sha1"); _prompt.Text = Read("resource-pack-prompt");
        // Checked only when the stored value parses as a boolean that is true, so "true" or "True"
        // checks it. A missing or malformed value leaves it clear.
        _require.IsChecked = bool.TryParse(Read("require-resource-pack"), out var required) && required;
        var root = AddWorldWindow.FormGrid(6);
        AddWorldWindow.Add(root, 0, "Resource pack URL (blank for none)", _url);
        AddWorldWindow.Add(root, 1, "SHA-1 of the pack (40 hex digits, or blank)", _sha1);
        AddWorldWindow.Add(root, 2, "Prompt shown to players", _prompt);
        AddWorldWindow.Place(root, 3, _require).Margin = new Thickness(0, 0, 0, 9);
        AddWorldWindow.Place(root, 4, _status);
        AddWorldWindow.Place(root, 5, AddWorldWindow.Primary("SAVE", (_, _) => Save()));
        Content = root;
    }

    private void Save()
    {
        var url = _url.Text.Trim();
        var sha1 = _sha1.Text.Trim();
        if (url.Length > 0 && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
        { _status.Text = "The URL must be blank or an absolute http or https address."; return; }
        // Requires exactly 40 hexadecimal characters in either case, which is the length of a
        // SHA-1 digest written in hex.
        if (sha1.Length > 0 && !Regex.IsMatch(sha1, "^[0-9a-fA-F]{40}$"))
        { _status.Text = "The SHA-1 must be blank or 40 hexadecimal digits."; return; }
        // The prompt is saved trimmed and unchecked. bool.ToString gives "True" or "False", so it
        // is lower-cased to true or false before it is written.
        ServerManagementEditorWindow.WriteProperties(_folder, new Dictionary<string, string>
        {
            ["resource-pack"] = url, ["resource-pack-sha1"] = sha1, ["resource-pack-prompt"] = _prompt.Text.Trim(),
            ["require-resource-pack"] = (_require.IsChecked == true).ToString().ToLowerInvariant(),
        });
        _status.Text = "Saved the resource-pack settings in server.properties. They apply when the server starts again.";
    }
}
