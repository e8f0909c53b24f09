using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Media = System.Windows.Media;

namespace Bravidor.MinecraftServerMods;

public class DarkTemplateWindow : Window
{
    bool _applied;
    Button _maximize = default!;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint h, int a, ref int v, int s);

    public DarkTemplateWindow()
    {
        Icon = BitmapFrame.Create(
            new Uri("pack://application:,,,/Assets/BRAVIDOR-MC-GUI.ico", UriKind.Absolute));
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        SetResourceReference(BackgroundProperty, "WindowBackground");
        // CaptionHeight matches the 48-pixel title row and button height.
        WindowChrome.SetWindowChrome(this,
            new WindowChrome
            {
                CaptionHeight = 48,
                ResizeBorderThickness = new Thickness(7),
                GlassFrameThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });
        SourceInitialized += (_, _) => ApplyFrame();
        Loaded += (_, _) => ApplyDarkTemplate();
        StateChanged += (_, _) =>
        {
            // _maximize stays null until Loaded builds the title bar, so a state change before
            // then is skipped.
            if (_maximize != null)
                _maximize.Content = WindowState == WindowState.Maximized ?
                    "\uE923" : "\uE922";
        };
    }

    void ApplyDarkTemplate()
    {
        // Without this guard, a second Loaded would wrap the already wrapped content in another
        // title bar.
        if (_applied)
            return;
        _applied = true;
        var c = Content as UIElement;
        // The content is detached first because an element can have only one parent and is
        // re-added to the grid below.
        Content = null;
        var p = new Grid { Background = Background };
        var e = p;
        e.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(48) });
        e.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var g = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        g.SetResourceReference(Border.BackgroundProperty, "TitleBarBackground");
        g.SetResourceReference(Border.BorderBrushProperty, "TitleBarBorder");
        var h = new Grid();
        h.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
        });
        h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var i = new TextBlock
        {
            Text = Title,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            FontSize = 12,
        };
        i.SetResourceReference(TextBlock.ForegroundProperty, "TitleBarForeground");
        h.Children.Add(i);
        var n = new StackPanel { Orientation = Orientation.Horizontal };
        n.Children.Add(
            Chrome("\uE921", (_, _) => WindowState = WindowState.Minimized));
        _maximize = Chrome("\uE922", ToggleMaximize);
        n.Children.Add(_maximize);
        n.Children.Add(Chrome("\uE8BB", (_, _) => Close(), close: true));
        Grid.SetColumn(n, 1);
        h.Children.Add(n);
        g.Child = h;
        e.Children.Add(g);
        if (c != null)
        {
            Grid.SetRow(c, 1);
            e.Children.Add(c);
        }
        Content = e;
    }

    static Button Chrome(string glyph, RoutedEventHandler click,
        bool close = false)
    {
        var b = new Button
        {
            Content = glyph,
            Width = 54,
            Height = 48,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12,
            Background = Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
        };
        b.SetResourceReference(ForegroundProperty, "TitleBarForeground");
        // The buttons lie inside the 48-pixel caption area, so without this their clicks would be
        // taken as title-bar drags.
        WindowChrome.SetIsHitTestVisibleInChrome(b, true);
        b.Click += click;
        if (close)
        {
            b.MouseEnter += (_, _) => b.Background =
                new SolidColorBrush(Media.Color.FromRgb(196, 43, 28));
            b.MouseLeave += (_, _) => b.Background = Media.Brushes.Transparent;
        }
        return b;
    }

    void ApplyFrame()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        const int r = 33;
        int s = 2;
        int t = 1;
        // Runs from SourceInitialized because the window handle is zero until then. Both values
        // are 4-byte ints, which is what the size argument states.
        DwmSetWindowAttribute(h, 20, ref t, 4);
        DwmSetWindowAttribute(h, r, ref s, 4);
    }

    void ToggleMaximize(object sender, RoutedEventArgs e) => WindowState =
        WindowState == WindowState.Maximized ?
        WindowState.Normal : WindowState.Maximized;
}
