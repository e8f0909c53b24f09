/*
 * Reports and changes whether eula.txt in one server folder accepts the EULA. ShowState rereads
 * the file at construction and after every write, so the bold line always matches what is on disk.
 * ACCEPT and WITHDRAW replace the whole file with a comment line and an eula= line. VIEW EULA
 * opens the agreement in the default browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// Shows whether the server folder's eula.txt accepts the Minecraft EULA, opens the EULA, and
/// accepts or withdraws it.
/// </summary>
public sealed class EulaCenterWindow : DarkTemplateWindow
{
    private readonly string _folder;
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };

    public EulaCenterWindow(string folder)
    {
        _folder = folder; Title = "BRAVIDOR-MC Server & GUI — EULAs"; Width = 640; Height = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = AddWorldWindow.FormGrid(3);
        AddWorldWindow.Place(root, 0, new TextBlock { Text = "A Minecraft server starts only when eula.txt in its folder accepts the Minecraft End User License Agreement. Read the EULA before you accept it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        AddWorldWindow.Place(root, 1, _state);
        var actions = AddWorldWindow.Place(root, 2, new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center });
        // UseShellExecute lets the system open the address in the default browser instead of
        // treating it as a program to run.
        actions.Children.Add(AddWorldWindow.Primary("VIEW EULA", (_, _) => Process.Start(new ProcessStartInfo("https://aka.ms/MinecraftEULA") { UseShellExecute = true })));
        actions.Children.Add(AddWorldWindow.Primary("ACCEPT", (_, _) => Write("# Accepted explicitly through the BRAVIDOR EULA center\neula=true\n")));
        actions.Children.Add(AddWorldWindow.Primary("WITHDRAW", (_, _) => Write("# Withdrawn through the BRAVIDOR EULA center\neula=false\n")));
        Content = root;
        ShowState();
    }

    private string EulaPath => Path.Combine(_folder, "eula.txt");

    /// <summary>
    /// Any occurrence of "eula=true" in any case counts, so "EULA=TRUE" reads as accepted. A
    /// missing file reads as not accepted.
    /// </summary>
    private void ShowState() => _state.Text =
        (File.Exists(EulaPath) && File.ReadAllText(EulaPath).Contains("eula=true", StringComparison.OrdinalIgnoreCase) ? "Accepted" : "Not accepted") + ": " + EulaPath;

    private void Write(string text)
    {
        // Creates the folder first, so accepting also works for a server folder that does not
        // exist yet. The file is then overwritten as a whole.
        Directory.CreateDirectory(_folder);
        File.WriteAllText(EulaPath, text);
        ShowState();
    }
}
