/*
 * Replaces the standard Windows frame with a custom-drawn one: a 48-pixel title bar holding the
 * window title and minimize, maximize and close buttons, placed above whatever content the window
 * already has. The constructor hooks three events. SourceInitialized sets frame attributes through
 * dwmapi, because the native handle exists only from then on. Loaded wraps the content in the new
 * layout a single time. StateChanged keeps the maximize button's glyph in step with the window
 * state.
 */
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
    /// <summary>
    /// Set on the first Loaded so that later Loaded events do not wrap the already wrapped content
    /// a second time.
    /// </summary>
    bool _applied;
    /// <summary>
    /// Stays null until ApplyDarkTemplate runs, which is why the StateChanged handler checks it
    /// first.
    /// </summary>
    Button _maximize = default!;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public DarkTemplateWindow()
    {
        Icon = BitmapFrame.Create(
            new Uri("pack://application:,,,/Assets/BRAVIDOR-MC-GUI.ico", UriKind.Absolute));
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        SetResourceReference(BackgroundProperty, "WindowBackground");
        // CaptionHeight equals the title row height and the button height, so the whole bar can be
        // dragged except where buttons opt out.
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
            // Swaps between two glyphs so the button shows restore while maximized and maximize
            // otherwise.
            if (_maximize != null)
                _maximize.Content = WindowState == WindowState.Maximized ?
                    "\uE923" : "\uE922";
        };
    }

    /// <summary>
    /// Only UIElement content is carried over, into row 1 below the title bar.
    /// </summary>
    void ApplyDarkTemplate()
    {
        if (_applied)
            return;
        _applied = true;
        var content = Content as UIElement;
        // Content is cleared before the element goes into root, because an element can have only
        // one logical parent.
        Content = null;
        var root = new Grid { Background = Background };
        root.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(48) });
        root.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var titleBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        titleBar.SetResourceReference(Border.BackgroundProperty, "TitleBarBackground");
        titleBar.SetResourceReference(Border.BorderBrushProperty, "TitleBarBorder");
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
        });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Title is read once here, so later changes to the window title are not shown.
        var title = new TextBlock
        {
            Text = Title,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            FontSize = 12,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TitleBarForeground");
        titleRow.Children.Add(title);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(
            Chrome("\uE921", (_, _) => WindowState = WindowState.Minimized));
        _maximize = Chrome("\uE922", ToggleMaximize);
        buttons.Children.Add(_maximize);
        buttons.Children.Add(Chrome("\uE8BB", (_, _) => Close(), close: true));
        Grid.SetColumn(buttons, 1);
        titleRow.Children.Add(buttons);
        titleBar.Child = titleRow;
        root.Children.Add(titleBar);
        if (content != null)
        {
            Grid.SetRow(content, 1);
            root.Children.Add(content);
        }
        Content = root;
    }

    /// <summary>
    /// Builds one 54-by-48 caption button that shows an icon-font glyph and runs the given click
    /// handler.
    /// </summary>
    static Button Chrome(string glyph, RoutedEventHandler click,
        bool close = false)
    {
        var button = new Button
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
        button.SetResourceReference(ForegroundProperty, "TitleBarForeground");
        // Without this, the chrome treats the button as caption area and its clicks would drag the
        // window.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += click;
        // Only the close button turns a fixed color on hover and back to transparent on leave.
        if (close)
        {
            button.MouseEnter += (_, _) => button.Background =
                new SolidColorBrush(Media.Color.FromRgb(196, 43, 28));
            button.MouseLeave += (_, _) => button.Background = Media.Brushes.Transparent;
        }
        return button;
    }

    void ApplyFrame()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        const int cornerPreference = 33;
        int roundCorners = 2;
        int darkMode = 1;
        // The return values are ignored, so a system that rejects these attributes keeps its
        // default frame.
        DwmSetWindowAttribute(handle, 20, ref darkMode, 4);
        DwmSetWindowAttribute(handle, cornerPreference, ref roundCorners, 4);
    }

    void ToggleMaximize(object sender, RoutedEventArgs e) => WindowState =
        WindowState == WindowState.Maximized ?
        WindowState.Normal : WindowState.Maximized;
}
