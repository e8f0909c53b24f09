/*
 * Lets the user pick or type the generator-settings JSON for a world. The text box starts with the
 * current value, and choosing a preset replaces its text. OK runs Accept, which checks that the
 * text parses, stores it in GeneratorSettings and closes with a true result. If the dialog is
 * closed any other way, GeneratorSettings keeps the value it was created with.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Explains generator-settings, offers ready presets and edits the JSON. OK requires valid JSON;
/// blank means {}.
/// </summary>
public sealed class GeneratorGuidanceWindow : DarkTemplateWindow
{
    /// <summary>
    /// Names and JSON are kept in one array. The combo box lists the names in the same order, so
    /// its SelectedIndex maps straight back to a preset's JSON.
    /// </summary>
    private static readonly (string Name, string Json)[] Presets =
    {
        ("Normal generation", "{}"),
        ("Superflat: bedrock, two dirt, grass (level type minecraft:flat)", """{"layers":[{"block":"minecraft:bedrock","height":1},{"block":"minecraft:dirt","height":2},{"block":"minecraft:grass_block","height":1}],"biome":"minecraft:plains"}"""),
        ("Single biome: desert (level type minecraft:single_biome_surface)", """{"biome":"minecraft:desert"}"""),
    };
    private readonly TextBox _json = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _error = new() { Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap };

    public string GeneratorSettings { get; private set; }

    public GeneratorGuidanceWindow(string current)
    {
        GeneratorSettings = current; _json.Text = current;
        Title = "BRAVIDOR-MC Server & GUI — Generator Settings"; Width = 680; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = AddWorldWindow.FormGrid(5);
        AddWorldWindow.Place(root, 0, new TextBlock
        {
            Text = "generator-settings is JSON that shapes newly generated chunks for some level types:\n" +
                "• minecraft:normal, minecraft:large_biomes and minecraft:amplified ignore it; use {}.\n" +
                "• minecraft:flat reads its layers from the bottom up, and the biome.\n" +
                "• minecraft:single_biome_surface reads the one biome to use everywhere.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        });
        var presets = new ComboBox { ItemsSource = Presets.Select(x => x.Name).ToList() };
        // Choosing a preset overwrites whatever has been typed in the JSON box.
        presets.SelectionChanged += (_, _) => _json.Text = Presets[presets.SelectedIndex].Json;
        AddWorldWindow.Add(root, 1, "Ready presets", presets);
        AddWorldWindow.Add(root, 2, "Generator settings (JSON)", _json);
        AddWorldWindow.Place(root, 3, _error);
        AddWorldWindow.Place(root, 4, AddWorldWindow.Primary("OK", (_, _) => Accept()));
        Content = root;
    }

    private void Accept()
    {
        // Blank or whitespace-only text becomes "{}". Any other text has its surrounding
        // whitespace trimmed, so "  {}\n" is stored as "{}".
        var json = string.IsNullOrWhiteSpace(_json.Text) ? "{}" : _json.Text.Trim();
        // Parsed only to validate it. The document is disposed at once, and the trimmed text is
        // stored as typed, not reformatted.
        try { using var document = JsonDocument.Parse(json); }
        catch (JsonException ex) { _error.Text = "Generator settings must be valid JSON: " + ex.Message; return; }
        GeneratorSettings = json;
        DialogResult = true;
    }
}
