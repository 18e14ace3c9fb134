using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RigelMonitor.App.ViewModels;

namespace RigelMonitor.App;

/// <summary>The monitor and the settings screen.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _main;
    private readonly SettingsViewModel _settings;

    public MainWindow(MainViewModel main, SettingsViewModel settings)
    {
        InitializeComponent();
        _main = main;
        _settings = settings;
        DataContext = main;
        SettingsPanel.DataContext = settings;
    }

    // While CloseToTray is on, closing only hides the window; the tray's Exit ends the app.
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_main.Settings.CloseToTray && !App.Exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    // Captures a key combination, such as Ctrl+Shift+O, once a non-modifier key is pressed.
    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        List<string> parts = [];
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        _settings.SetHotkey(string.Join("+", parts));
    }
}
