/*
 * Builds a simple help window from a caller's title and text. The title appears in the window
 * caption and again, upper-cased, as a heading above the wrapped text.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bravidor.MinecraftServerMods;

/// <summary>Shows a help title and text, with a Close button.</summary>
public sealed class HelpSupportWindow : DarkTemplateWindow
{
    public HelpSupportWindow(string title, string text)
    {
        Title = "BRAVIDOR-MC Server & GUI — " + title; Width = 600; Height = 340; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = AddWorldWindow.FormGrid(3);
        AddWorldWindow.Place(root, 0, new TextBlock { Text = title.ToUpperInvariant(), FontSize = 25, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        AddWorldWindow.Place(root, 1, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
        // CLOSE closes the window without setting a dialog result.
        AddWorldWindow.Place(root, 2, AddWorldWindow.Primary("CLOSE", (_, _) => Close()));
        Content = root;
    }
}
