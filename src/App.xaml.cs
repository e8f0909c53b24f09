using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Bravidor.MinecraftServerMods;

/// <summary>
/// The start: loads the theme and shows MainWindow. With CloseToTray, closing the main window
/// hides it to a notification-area icon whose menu opens it again or exits.
/// </summary>
public partial class App : Application
{
    private WinForms.NotifyIcon? _tray;
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Handlers such as Import JAR... refuse a file by throwing a message meant for the user.
        DispatcherUnhandledException += ShowError;
        ThemeService.Load();
        var window = new MainWindow();
        MainWindow = window;
        if (BravidorAppServices.Preferences.CloseToTray)
        {
            using var icon = GetResourceStream(new Uri("pack://application:,,,/Assets/BRAVIDOR-MC-GUI.ico")).Stream;
            _tray = new WinForms.NotifyIcon { Icon = new System.Drawing.Icon(icon), Text = "BRAVIDOR-MC Server & GUI", Visible = true, ContextMenuStrip = new() };
            _tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => Open(window));
            _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { _exiting = true; window.Close(); });
            _tray.DoubleClick += (_, _) => Open(window);
            window.Closing += (_, args) =>
            {
                if (_exiting) return;
                args.Cancel = true;
                window.Hide();
            };
        }
        window.Show();
    }

    private static void Open(Window window)
    {
        window.Show();
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void ShowError(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "BRAVIDOR-MC Server & GUI", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }
}
