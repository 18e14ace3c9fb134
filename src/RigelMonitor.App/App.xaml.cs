using System.Media;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using RigelMonitor.App.Localization;
using RigelMonitor.App.Services;
using RigelMonitor.App.ViewModels;
using RigelMonitor.Collectors;
using Application = System.Windows.Application;

namespace RigelMonitor.App;

/// <summary>
/// The start: the network helper when started as one, else the main window, the overlay, the
/// tray icon and the overlay hotkey.
/// </summary>
public partial class App : Application
{
    private MainViewModel? _main;
    private NotifyIcon? _tray;
    private HotkeyService? _hotkey;

    /// <summary>Set once the user chose Exit, so closing the main window no longer hides it.</summary>
    public static bool Exiting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // NetworkMonitor starts this executable elevated as: --net-collector --pipe NAME --parent PID.
        if (e.Args is ["--net-collector", "--pipe", var pipe, "--parent", var parent])
        {
            NetCollector.Run(pipe, int.Parse(parent));
            Shutdown();
            return;
        }

        _main = new MainViewModel();
        Loc.Instance.SetLanguage(_main.Settings.Language);
        ApplyTheme(_main.Settings.DarkTheme);
        var settings = new SettingsViewModel(_main);
        var window = new MainWindow(_main, settings);
        var overlay = new OverlayWindow(_main, settings);
        MainWindow = window;

        _tray = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "RigelMonitor", Visible = true };
        _tray.ContextMenuStrip = new ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add(Loc.T("TrayOpen"), null, (_, _) => ShowWindow(window));
        _tray.ContextMenuStrip.Items.Add(Loc.T("TrayExit"), null, (_, _) => { Exiting = true; Shutdown(); });
        _tray.DoubleClick += (_, _) => ShowWindow(window);

        _main.AlertFired += rule =>
        {
            var row = settings.Alerts.First(a => a.Kind == rule.Kind);
            if (_main.Settings.AlertNotifications)
                _tray.ShowBalloonTip(5000, Loc.T("AlertTitle"), string.Format(Loc.T("AlertText"), row.Name, rule.Threshold, row.Unit), ToolTipIcon.Warning);
            if (_main.Settings.AlertSound)
                SystemSounds.Exclamation.Play();
        };

        _hotkey = new HotkeyService();
        _hotkey.Pressed += () => { if (overlay.IsVisible) overlay.Hide(); else overlay.Show(); };
        settings.HotkeyChanged += text => settings.ReportHotkey(_hotkey.Register(text));
        settings.SetHotkey(_main.Settings.OverlayHotkey);

        window.Show();
        overlay.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _hotkey?.Dispose();
        _tray?.Dispose();
        _main?.Dispose();
        base.OnExit(e);
    }

    private static void ShowWindow(Window window)
    {
        window.Show();
        window.Activate();
    }

    /// <summary>Swaps the windows' brushes for the light or the dark set.</summary>
    public static void ApplyTheme(bool dark)
    {
        Current.Resources["WindowBackground"] = new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
        Current.Resources["WindowForeground"] = new SolidColorBrush(dark ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Colors.Black);
    }
}
