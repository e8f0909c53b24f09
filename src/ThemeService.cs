/*
 * Publishes a fixed dark palette as application-wide brushes and recolors windows. Load must run
 * before ApplyWindow, because the window's background and foreground are resource references to
 * those keys. The toolbar subtree is instead given fixed brushes by walking its visual tree.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravidor.MinecraftServerMods;

internal static class ThemeService
{
    /// <summary>
    /// The palette is fixed, so this is constant regardless of any setting.
    /// </summary>
    public static bool Dark => true;

    public static void Load() => Apply();

    private static void Apply()
    {
        Brush("WindowBackground", "#111318");
        Brush("Foreground", "#FFFFFF");
        Brush("MutedForeground", "#AFC4DC");
        Brush("Panel", "#1C222B");
        Brush("ControlBackground", "#293C55");
        Brush("FieldBackground", "#11161D");
        Brush("ControlBorder", "#58718E");
        Brush("MenuBackground", "#171B22");
        Brush("TitleBarBackground", "#1E1E1E");
        Brush("TitleBarForeground", "#FFFFFF");
        Brush("TitleBarBorder", "#373737");
    }

    public static void ApplyWindow(Window window)
    {
        // Resource references follow later replacement of these keys in the application resources,
        // unlike the fixed brushes in ApplyElement.
        window.SetResourceReference(Control.BackgroundProperty, "WindowBackground");
        window.SetResourceReference(Control.ForegroundProperty, "Foreground");

        if (window.Content is Grid grid)
        {
            // Elements with no row set report row 0, so only children explicitly placed in row 1
            // qualify; the first one wins, and null is ignored downstream.
            var toolbar = grid.Children.Cast<UIElement>().FirstOrDefault(x => Grid.GetRow(x) == 1);
            ApplyElement(toolbar);
        }
    }

    private static void ApplyElement(DependencyObject? element)
    {
        if (element is null)
        {
            return;
        }

        var text = ColorBrush("#FFFFFF");
        var panel = ColorBrush("#1C222B");
        var field = ColorBrush("#11161D");
        var border = ColorBrush("#566577");

        switch (element)
        {
            case TextBlock textBlock:
                textBlock.Foreground = text;
                break;
            case TextBox textBox:
                textBox.Background = field;
                textBox.Foreground = text;
                textBox.BorderBrush = border;
                break;
            case ComboBox comboBox:
                comboBox.Background = ColorBrush("#27364A");
                comboBox.Foreground = text;
                comboBox.BorderBrush = border;
                break;
            case CheckBox checkBox:
                checkBox.Foreground = text;
                break;
            // Only already-dark solid backgrounds are replaced: #1C222B (28,34,43) passes each
            // limit, while a lighter fill keeps its colour.
            case Border box when box.Background is SolidColorBrush { Color: var color } &&
                color.R < 55 && color.G < 60 && color.B < 70:
                box.Background = panel;
                box.BorderBrush = border;
                break;
            case Button button:
                button.Foreground = text;
                break;
        }

        // Recursion continues below every element, whether or not a case matched.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            ApplyElement(VisualTreeHelper.GetChild(element, i));
        }
    }

    private static SolidColorBrush ColorBrush(string value) =>
        new((Color)ColorConverter.ConvertFromString(value));

    /// <summary>
    /// Assigning by key replaces any existing entry rather than throwing.
    /// </summary>
    private static void Brush(string key, string value) => Application.Current.Resources[key] = ColorBrush(value);
}
