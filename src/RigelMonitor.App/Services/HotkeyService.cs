using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace RigelMonitor.App.Services;

/// <summary>
/// One global hotkey, given as text such as "Ctrl+Shift+O". Registered for the UI thread, so
/// WM_HOTKEY arrives as a thread message and needs no window.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int HotkeyId = 0x5247;
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;

    private string? _current;

    public HotkeyService() => ComponentDispatcher.ThreadPreprocessMessage += OnMessage;

    public event Action? Pressed;

    /// <summary>Replaces the hotkey; when the new one is taken, the previous one stays.</summary>
    public bool Register(string text)
    {
        if (_current is not null)
            UnregisterHotKey(0, HotkeyId);
        if (TryRegister(text))
        {
            _current = text;
            return true;
        }
        if (_current is not null)
            TryRegister(_current);
        return false;
    }

    private static bool TryRegister(string text)
    {
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        uint modifiers = MOD_NOREPEAT;
        foreach (var part in parts[..^1])
            modifiers |= part switch { "Ctrl" => MOD_CONTROL, "Alt" => MOD_ALT, "Shift" => MOD_SHIFT, "Win" => MOD_WIN, _ => 0 };
        return Enum.TryParse<Key>(parts[^1], out var key)
            && RegisterHotKey(0, HotkeyId, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
    }

    private void OnMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message == WM_HOTKEY && (int)msg.wParam == HotkeyId)
        {
            handled = true;
            Pressed?.Invoke();
        }
    }

    public void Dispose()
    {
        ComponentDispatcher.ThreadPreprocessMessage -= OnMessage;
        UnregisterHotKey(0, HotkeyId);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);
}
