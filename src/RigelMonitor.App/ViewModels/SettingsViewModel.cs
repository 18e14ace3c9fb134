/*
 * Presents the AppSettings held by MainViewModel as bindable properties and writes each edit
 * straight back, with no separate save step. The constructor copies saved values into the backing
 * fields, and each generated change handler then writes its value into the shared settings object
 * and calls _main.SaveSettings(). Some handlers also apply the change at once: engine options,
 * theme, language or the overlay panel. Hotkey edits make a round trip: SetHotkey raises
 * HotkeyChanged, and the listener's ReportHotkey result decides whether the new key is persisted.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RigelMonitor.App.Localization;
using RigelMonitor.App.Services;
using RigelMonitor.Core.Alerts;
using RigelMonitor.Core.Metrics;
using RigelMonitor.Core.Settings;

namespace RigelMonitor.App.ViewModels;

// full two-way binding for everything in Configuração
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Same instance as main.Settings, so every handler mutates the live settings in place rather
    /// than a copy.
    /// </summary>
    private readonly AppSettings _settings;

    public event Action? OverlayAppearanceChanged; // only appearance — never a position change
    public event Action<string>? HotkeyChanged;

    public IReadOnlyList<Option<string>> Languages { get; }
    public IReadOnlyList<Option<int>> Intervals { get; }
    public ObservableCollection<AlertRuleViewModel> Alerts { get; }
    public string DataFolder => AppPaths.DataDirectory;
    public IReadOnlyList<Option<double>> OverlayScales { get; }
    public IReadOnlyList<OverlayMetricOption> OverlayMetrics { get; }

    /// <summary>
    /// Order matters: the change is applied first, so OverlayAppearanceChanged listeners read the
    /// new values, and the result is then persisted.
    /// </summary>
    private void UpdateOverlay(Action<OverlaySettings> change)
    {
        change(_settings.Overlay);
        OverlayAppearanceChanged?.Invoke();
        _main.SaveSettings();
    }

    // the on/off checkboxes apply the moment they change — no save button
    private void SaveOverlayMetrics()
    {
        // The list follows AllMetrics order, not the order of clicks, because OverlayMetrics was
        // built from AllMetrics.
        _settings.Overlay.Metrics = OverlayMetrics.Where(m => m.IsVisible).Select(m => m.Kind).ToList();
        _main.RefreshOverlayCards(); // the floating panel grows/shrinks for real, not just visually
        OverlayAppearanceChanged?.Invoke();
        _main.SaveSettings();
    }

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        _settings = main.Settings;

        Languages = Loc.Languages.Select(l => new Option<string>(l.Code, l.Name)).ToList();
        // First throws InvalidOperationException if the saved code is missing from Loc.Languages;
        // the interval and scale lookups below have the same precondition, and the scale must
        // match exactly as a double.
        _selectedLanguage = Languages.First(l => l.Value == _settings.Language);

        Intervals = AppSettings.AllowedIntervals
            .Select(ms => new Option<int>(ms, ms < 1000 ? $"{ms} ms" : $"{ms / 1000} s")).ToList();
        _selectedInterval = Intervals.First(i => i.Value == _settings.IntervalMs);

        // Backing fields are set directly so the On...Changed handlers do not run and nothing is
        // saved while loading.
        _isDarkTheme = _settings.DarkTheme;
        _alertSustainSeconds = _settings.AlertSustainSeconds;
        _alertSound = _settings.AlertSound;
        _overlayOpacity = _settings.Overlay.Opacity;
        _overlayVertical = _settings.Overlay.Vertical;
        _overlayClickThrough = _settings.Overlay.ClickThrough;
        _overlayBackgroundOpacity = _settings.Overlay.BackgroundOpacity;
        _overlayShowName = _settings.Overlay.ShowName;
        _overlayShowBars = _settings.Overlay.ShowBars;
        _overlayLocked = _settings.Overlay.Locked;
        // A scale of 0.75 is labelled "75%".
        OverlayScales = OverlaySettings.AllowedScales.Select(v => new Option<double>(v, $"{v * 100:0}%")).ToList();
        _selectedOverlayScale = OverlayScales.First(o => o.Value == _settings.Overlay.Scale);
        // Each option starts visible when its metric is in the saved list, and it calls
        // SaveOverlayMetrics whenever it is toggled.
        OverlayMetrics = OverlaySettings.AllMetrics
            .Select(m => new OverlayMetricOption(m, _settings.Overlay.Metrics.Contains(m), SaveOverlayMetrics))
            .ToList();

        _closeToTray = _settings.CloseToTray;
        _alertNotifications = _settings.AlertNotifications;
        try
        {
            // Startup state is read from StartupService, not from AppSettings; if access is
            // denied, it shows as off.
            _startWithWindows = StartupService.IsEnabled();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            _startWithWindows = false;
        }
        _hotkeyText = _settings.OverlayHotkey;

        // one row per metric — the saved rule wins, anything new falls back to its default
        Alerts = new ObservableCollection<AlertRuleViewModel>(
            MetricKinds.All.Select(kind =>
                new AlertRuleViewModel(_settings.Alerts.FirstOrDefault(a => a.Kind == kind) ?? DefaultRule(kind), SaveAlerts)));
    }

    [ObservableProperty] private double _overlayBackgroundOpacity;

    partial void OnOverlayBackgroundOpacityChanged(double value) =>
        UpdateOverlay(o => o.BackgroundOpacity = Math.Clamp(value, 0.0, 1.0));

    [ObservableProperty] private Option<double> _selectedOverlayScale;

    partial void OnSelectedOverlayScaleChanged(Option<double> value) =>
        UpdateOverlay(o => o.Scale = value.Value);

    [ObservableProperty] private bool _overlayShowName;

    partial void OnOverlayShowNameChanged(bool value) => UpdateOverlay(o => o.ShowName = value);

    [ObservableProperty] private bool _overlayShowBars;

    partial void OnOverlayShowBarsChanged(bool value) => UpdateOverlay(o => o.ShowBars = value);

    [ObservableProperty] private bool _overlayLocked;

    partial void OnOverlayLockedChanged(bool value) => UpdateOverlay(o => o.Locked = value);

    [ObservableProperty] private bool _closeToTray;

    partial void OnCloseToTrayChanged(bool value)
    {
        _settings.CloseToTray = value;
        _main.SaveSettings();
    }

    [ObservableProperty] private bool _startWithWindows;

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Failures are swallowed, and nothing is written to AppSettings, so the checkbox can
        // disagree with StartupService until the next load.
        try { StartupService.SetEnabled(value); } catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    [ObservableProperty] private bool _alertNotifications;

    partial void OnAlertNotificationsChanged(bool value)
    {
        _settings.AlertNotifications = value;
        _main.SaveSettings();
    }

    [ObservableProperty] private Option<string> _selectedLanguage;

    partial void OnSelectedLanguageChanged(Option<string> value)
    {
        _settings.Language = value.Value;
        // The setting is stored before the localizer switches, then persisted.
        Loc.Instance.SetLanguage(value.Value);
        _main.SaveSettings();
    }

    [ObservableProperty] private Option<int> _selectedInterval;

    partial void OnSelectedIntervalChanged(Option<int> value)
    {
        _settings.IntervalMs = value.Value;
        // IntervalMs is written before ApplyEngineOptions so the engine picks up the new period.
        _main.ApplyEngineOptions();
        _main.SaveSettings();
    }

    [ObservableProperty] private bool _isDarkTheme;

    partial void OnIsDarkThemeChanged(bool value)
    {
        _settings.DarkTheme = value;
        App.ApplyTheme(value);
        _main.SaveSettings();
    }

    [ObservableProperty] private double _alertSustainSeconds;

    partial void OnAlertSustainSecondsChanged(double value)
    {
        // The slider double is rounded, then clamped: 2.6 becomes 3, 0 becomes 1 and 75 becomes
        // 60.
        _settings.AlertSustainSeconds = Math.Clamp((int)Math.Round(value), 1, 60);
        _main.ApplyEngineOptions();
        _main.SaveSettings();
    }

    [ObservableProperty] private bool _alertSound;

    partial void OnAlertSoundChanged(bool value)
    {
        _settings.AlertSound = value;
        _main.SaveSettings();
    }

    [ObservableProperty] private double _overlayOpacity;

    partial void OnOverlayOpacityChanged(double value) =>
        UpdateOverlay(o => o.Opacity = Math.Clamp(value, 0.3, 1.0));

    [ObservableProperty] private bool _overlayVertical;

    partial void OnOverlayVerticalChanged(bool value) => UpdateOverlay(o => o.Vertical = value);

    [ObservableProperty] private bool _overlayClickThrough;

    partial void OnOverlayClickThroughChanged(bool value) => UpdateOverlay(o => o.ClickThrough = value);

    [ObservableProperty] private string _hotkeyText;

    [ObservableProperty] private string _hotkeyStatus = string.Empty;
    /// <summary>
    /// Only the displayed text changes and listeners are told; nothing is saved until ReportHotkey
    /// confirms registration.
    /// </summary>
    public void SetHotkey(string text)
    {
        HotkeyText = text;
        HotkeyChanged?.Invoke(text);
    }

    public void ReportHotkey(bool registered)
    {
        // On failure the rejected text stays displayed with a warning, while the stored
        // OverlayHotkey keeps its previous value.
        HotkeyStatus = registered ? string.Empty : Loc.T("HotkeyTaken");
        if (registered)
        {
            _settings.OverlayHotkey = HotkeyText;
            _main.SaveSettings();
        }
    }

    private void SaveAlerts()
    {
        // Rebuilds the whole rule list from every row, so it holds one rule per metric.
        _settings.Alerts = Alerts.Select(a => a.ToRule()).ToList();
        _main.SaveSettings();
    }

    /// <summary>
    /// Fallback thresholds depend on the metric's unit: 90 for Percent, 4096 for Bytes and 100
    /// otherwise, each created with false as the third argument.
    /// </summary>
    private static AlertRule DefaultRule(MetricKind kind) => MetricKinds.UnitOf(kind) switch
    {
        MetricUnit.Percent => new AlertRule(kind, 90, false),
        MetricUnit.Bytes => new AlertRule(kind, 4096, false),
        _ => new AlertRule(kind, 100, false),
    };
}
