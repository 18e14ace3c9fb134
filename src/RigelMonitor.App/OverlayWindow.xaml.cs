using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using RigelMonitor.App.ViewModels;

namespace RigelMonitor.App;

/// <summary>The floating, always-on-top panel of overlay cards.</summary>
public partial class OverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// WS_EX_TRANSPARENT passes mouse input to the windows beneath.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20;

    private readonly MainViewModel _main;

    public OverlayWindow(MainViewModel main, SettingsViewModel settings)
    {
        InitializeComponent();
        _main = main;
        DataContext = main;
        // Restores the saved position before the window is shown.
        Left = main.Settings.Overlay.Left;
        Top = main.Settings.Overlay.Top;
        settings.OverlayAppearanceChanged += Apply;
        // Click-through needs the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => Apply();
        // Called now as well, before a handle exists; the style step is then skipped until
        // SourceInitialized.
        Apply();
    }

    private void Apply()
    {
        var o = _main.Settings.Overlay;
        Opacity = o.Opacity;
        // BackgroundOpacity from 0 to 1 becomes the alpha byte, e.g. 0.5 gives 127 since the cast
        // truncates 127.5.
        Root.Background = new SolidColorBrush(Color.FromArgb((byte)(o.BackgroundOpacity * 255), 0x10, 0x10, 0x10));
        Root.LayoutTransform = new ScaleTransform(o.Scale, o.Scale);
        // A new panel template is built on each call, since the orientation is fixed inside it.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, o.Vertical ? Orientation.Vertical : Orientation.Horizontal);
        CardList.ItemsPanel = new ItemsPanelTemplate(panel);
        Resources["NameVisibility"] = o.ShowName ? Visibility.Visible : Visibility.Collapsed;
        Resources["BarVisibility"] = o.ShowBars ? Visibility.Visible : Visibility.Collapsed;

        var handle = new WindowInteropHelper(this).Handle;
        if (handle != 0)
        {
            var style = GetWindowLong(handle, GWL_EXSTYLE);
            // Only the transparent bit changes; the other extended styles are kept.
            SetWindowLong(handle, GWL_EXSTYLE, o.ClickThrough ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT);
        }
    }

    // Dragging saves the new position; a locked overlay stays put.
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var o = _main.Settings.Overlay;
        if (o.Locked)
            return;
        // DragMove returns when the button is released, so Left and Top read next are the final
        // position.
        DragMove();
        (o.Left, o.Top) = (Left, Top);
        // Saved once per drag, not while moving.
        _main.SaveSettings();
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint window, int index, int value);
}
