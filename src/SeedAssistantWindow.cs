/*
 * A WPF dialog that lists Minecraft seeds as cards, lets the user generate previews for each one
 * through SeedPreviewService, and returns the chosen seed. The _items list is the single source of
 * state, and Render rebuilds every card from it after each change. Refresh, AddPasted,
 * GenerateAsync and the Closed handler all read or replace entries in that list, and previews are
 * purged whenever an item is replaced, regenerated or dropped. A caller reads SelectedSeed once
 * ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bravidor.MinecraftServerMods;

public sealed class SeedAssistantWindow : DarkTemplateWindow
{
    /// <summary>
    /// Passed unchanged to every preview generation.
    /// </summary>
    private readonly string _serverFolder;
    private readonly StackPanel _tiles = new();
    private readonly TextBox _paste = new();
    /// <summary>
    /// Render draws cards in this order, and GenerateAsync uses reference identity in this list to
    /// tell whether its item is still shown.
    /// </summary>
    private readonly List<SeedItem> _items = new();
    private readonly SeedPreviewService _service = new();

    /// <summary>
    /// Stays empty unless "Use this seed" is clicked, which sets it before closing the dialog.
    /// </summary>
    public string SelectedSeed { get; private set; } = "";

    public SeedAssistantWindow(string current, string serverFolder)
    {
        _serverFolder = serverFolder;
        Title = "Seed Assistant";
        Width = 1120;
        Height = 760;
        MinWidth = 900;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        DockPanel root = new() { Margin = new Thickness(20) };

        StackPanel header = new();
        header.Children.Add(new TextBlock
        {
            Text = "SEED ASSISTANT",
            FontSize = 25,
            FontWeight = FontWeights.Bold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Paper 26.2 generates each bounded preview. Temporary worlds are stopped and purged; favorites retain their images and metadata.",
            Foreground = Brushes.LightSteelBlue,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10)
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        StackPanel tools = new() { Orientation = Orientation.Horizontal };
        Button refresh = new()
        {
            Content = "Refresh unheld tiles"
        };
        refresh.Click += (_, _) => Refresh();
        // Prefilled with the caller's current seed, but only parsed when "Add pasted seed" is
        // clicked.
        _paste.Text = current;
        _paste.Width = 260;
        _paste.ToolTip = "Paste a numeric Minecraft seed";
        Button applyPaste = new()
        {
            Content = "Add pasted seed"
        };
        applyPaste.Click += (_, _) => AddPasted();
        Button openFavorites = new()
        {
            Content = "Open saved favorites"
        };
        openFavorites.Click += (_, _) => OpenFavorites();
        tools.Children.Add(refresh);
        tools.Children.Add(_paste);
        tools.Children.Add(applyPaste);
        tools.Children.Add(openFavorites);
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);

        ScrollViewer scroller = new()
        {
            Content = _tiles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        root.Children.Add(scroller);
        Content = root;

        for (int i = 0; i < 5; i++)
            _items.Add(new SeedItem(NewSeed()));

        Render();

        // On close, every preview that is not a favorite is purged, including held ones. Holding
        // only protects a tile from Refresh. The list is emptied so that a preview still
        // generating is purged when it finishes.
        Closed += (_, _) =>
        {
            foreach (SeedItem item in _items.Where(item => !item.Favorite))
                _service.Purge(item.Preview);
            _items.Clear();
        };
    }

    /// <summary>
    /// Eight random bytes read as a ulong and reinterpreted as a long, so negative seeds occur too.
    /// Unchecked makes large values wrap instead of throwing; for example, all bits set becomes -1.
    /// </summary>
    private static long NewSeed() => unchecked((long)BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0));

    /// <summary>
    /// Purges unheld, non-favorite previews first, while the old items are still reachable, then
    /// replaces those items in place so held and favorite tiles keep their positions.
    /// </summary>
    private void Refresh()
    {
        foreach (SeedItem item in _items.Where(item => !item.Held && !item.Favorite))
            _service.Purge(item.Preview);

        // Uses an index loop because a foreach over the list would not allow replacing its
        // elements during enumeration.
        for (int index = 0; index < _items.Count; index++)
        {
            SeedItem item = _items[index];
            if (!item.Held && !item.Favorite)
                _items[index] = new SeedItem(NewSeed());
        }

        Render();
    }

    private void AddPasted()
    {
        // Trims first, so " 12345 " is accepted; empty text, non-numbers and values outside the
        // long range are rejected.
        if (!long.TryParse(_paste.Text.Trim(), out long seed))
        {
            MessageBox.Show(this, "Enter a whole-number Minecraft seed.", "Check seed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Puts the pasted seed at the top; duplicates are allowed and the list has no cap.
        _items.Insert(0, new SeedItem(seed));
        Render();
    }

    /// <summary>
    /// Discards and rebuilds every card, so event handlers always capture the current item along
    /// with that card's own controls.
    /// </summary>
    private void Render()
    {
        _tiles.Children.Clear();

        foreach (SeedItem item in _items)
        {
            Border card = new()
            {
                Margin = new Thickness(4, 6, 8, 6),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.SlateGray,
                Background = new SolidColorBrush(Color.FromRgb(28, 31, 38))
            };

            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel controls = new();
            controls.Children.Add(new TextBlock
            {
                Text = $"SEED {item.Seed}",
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap
            });
            TextBlock status = new()
            {
                Text = item.Status,
                Foreground = Brushes.LightSteelBlue,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8)
            };
            controls.Children.Add(status);

            Button generate = new()
            {
                Content = item.Preview == null ? "Generate exact clips" : "Regenerate clips"
            };
            // Passing this card's button and status lets progress messages update the tile without
            // a full re-render.
            generate.Click += async (_, _) => await GenerateAsync(item, generate, status);
            controls.Children.Add(generate);

            CheckBox hold = new()
            {
                Content = "Hold during refresh",
                IsChecked = item.Held
            };
            hold.Checked += (_, _) => item.Held = true;
            hold.Unchecked += (_, _) => item.Held = false;
            controls.Children.Add(hold);

            // Only enabled once a preview exists, since saving a favorite needs generated output.
            CheckBox favorite = new()
            {
                Content = "Save as favorite",
                IsChecked = item.Favorite,
                IsEnabled = item.Preview != null
            };
            favorite.Checked += (_, _) =>
            {
                if (item.Preview == null) return;
                // Favorite returns the saved preview, which replaces the temporary one; its Folder
                // is then shown in the status.
                item.Preview = _service.Favorite(item.Preview);
                item.Favorite = true;
                item.Status = "Favorite saved: " + item.Preview.Folder;
                status.Text = item.Status;
            };
            controls.Children.Add(favorite);

            Button use = new() { Content = "Use this seed" };
            use.Click += (_, _) =>
            {
                // Assigning DialogResult closes the window, so the seed is stored first.
                SelectedSeed = item.Seed.ToString();
                DialogResult = true;
            };
            controls.Children.Add(use);

            grid.Children.Add(controls);

            StackPanel images = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            if (item.Preview == null)
            {
                images.Children.Add(new TextBlock
                {
                    Text = "Generate flat and 3D Overworld renders with nearby important structures.",
                    Foreground = Brushes.LightSteelBlue,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(18),
                    MaxWidth = 600
                });
            }
            else
            {
                foreach (SeedClip clip in item.Preview.Clips)
                    images.Children.Add(ClipView(clip));
            }

            Grid.SetColumn(images, 1);
            grid.Children.Add(images);
            card.Child = grid;
            _tiles.Children.Add(card);
        }
    }

    /// <summary>
    /// Disables the button while running. On success Render builds a fresh, enabled button, and on
    /// failure the catch block re-enables the old one.
    /// </summary>
    private async Task GenerateAsync(SeedItem item, Button button, TextBlock status)
    {
        button.IsEnabled = false;
        try
        {
            // The old preview is purged before generating; a saved favorite stays saved. Preview is
            // then cleared so that, if generation throws, the item never points at purged output,
            // and the tile is no longer a favorite, so the new preview is temporary until saved.
            _service.Purge(item.Preview);
            item.Preview = null;
            item.Favorite = false;
            // Created on the UI thread, so progress callbacks run there and may update the
            // TextBlock directly.
            Progress<string> progress = new(message =>
            {
                item.Status = message;
                status.Text = message;
            });
            item.Preview = await _service.GenerateAsync(item.Seed, _serverFolder, progress);
            // A tile replaced by Refresh, or a closed window, no longer lists the item.
            if (!_items.Contains(item)) { _service.Purge(item.Preview); return; }
            item.Status = $"Exact Paper 26.2 preview complete ({item.Preview.RadiusBlocks}-block radius).";
            Render();
        }
        catch (Exception ex)
        {
            // The item keeps a null preview here, so the next render shows the "Generate" label
            // again.
            item.Status = "Preview failed: " + ex.Message;
            status.Text = item.Status;
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a fixed-width column per clip with an upper-case title, the image, and at most the
    /// ten nearest structures.
    /// </summary>
    private static FrameworkElement ClipView(SeedClip clip)
    {
        StackPanel panel = new() { Width = 330, Margin = new Thickness(6) };
        panel.Children.Add(new TextBlock
        {
            Text = clip.Name.ToUpperInvariant(),
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        Image image = new()
        {
            Width = 320,
            Height = 220,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 5, 0, 5)
        };
        image.Source = LoadImage(clip.Image);
        panel.Children.Add(image);
        // Structures are sorted by distance before taking ten. For example, village_plains at
        // (800, -900) formats as "Village Plains: 1,204 blocks NE (800, -900)"; N0 uses the
        // current culture's digit grouping.
        string summary = clip.Structures.Count == 0
            ? "No registered structure found within the search range."
            : string.Join(Environment.NewLine, clip.Structures.OrderBy(x => x.DistanceBlocks).Take(10)
                .Select(x => $"{Friendly(x.Id)}: {x.DistanceBlocks:N0} blocks {Direction(x.X, x.Z)} ({x.X}, {x.Z})"));
        panel.Children.Add(new TextBlock
        {
            Text = summary,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.LightSteelBlue
        });
        return panel;
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so no file handle stays open and later purges
    /// can delete the image. Freeze makes the bitmap immutable. The path must be absolute, because
    /// Uri(string) throws on relative paths.
    /// </summary>
    private static BitmapImage LoadImage(string path)
    {
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Replaces underscores with spaces and title-cases with the current culture, so "ancient_city"
    /// becomes "Ancient City"; words already in all capitals are left unchanged.
    /// </summary>
    private static string Friendly(string id) => System.Globalization.CultureInfo.CurrentCulture.TextInfo
        .ToTitleCase(id.Replace('_', ' '));

    /// <summary>
    /// Treats -Z as north and +X as east, so Atan2(x, -z) gives a clockwise bearing from north. For
    /// example, (800, -900) gives about 41.6°, which rounds to sector 1, NE. (0, 0) yields N.
    /// </summary>
    private static string Direction(int x, int z)
    {
        // Adding 360 before the modulo maps Atan2's (-180, 180] range into [0, 360).
        double angle = (Math.Atan2(x, -z) * 180 / Math.PI + 360) % 360;
        string[] names = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
        // Each name covers a 45° sector centred on its bearing; modulo 8 sends angles from 337.5°
        // upward, which round to 8, back to N.
        return names[(int)Math.Round(angle / 45) % 8];
    }

    private void OpenFavorites()
    {
        // Creates the folder first so Explorer opens something even before any favorite is saved.
        Directory.CreateDirectory(_service.FavoritesFolder);
        Process.Start(new ProcessStartInfo("explorer.exe", _service.FavoritesFolder) { UseShellExecute = true });
    }

    /// <summary>
    /// Mutable state for one card. Seed never changes, and Status is stored here so that a
    /// re-render restores the last message.
    /// </summary>
    private sealed class SeedItem
    {
        public SeedItem(long seed)
        {
            Seed = seed;
            Status = "Ready to generate exact preview";
        }

        public long Seed { get; }
        public bool Held { get; set; }
        public bool Favorite { get; set; }
        public SeedPreview? Preview { get; set; }
        public string Status { get; set; }
    }
}
