using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RigelMonitor.App.Services;
using RigelMonitor.Collectors;
using RigelMonitor.Core.Alerts;
using RigelMonitor.Core.Processes;
using RigelMonitor.Core.Settings;

namespace RigelMonitor.App.ViewModels;

/// <summary>
/// The main window's state: the settings, the engine and its latest snapshot, the overlay cards,
/// the target picker and the alerts.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private static readonly string SettingsPath = Path.Combine(AppPaths.DataDirectory, "settings.json");

    private readonly AlertEvaluator _alerts = new();
    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;

    public MainViewModel()
    {
        RefreshOverlayCards();
        ApplyEngineOptions();
        // Snapshots come on a pool thread; the views and the evaluator take them on the dispatcher.
        Engine.SnapshotReady += s => _dispatcher.BeginInvoke(() => OnSnapshot(s));
        Engine.Start();
        RefreshProcesses();
    }

    public AppSettings Settings { get; } = AppSettings.Load(SettingsPath);
    public MonitorEngine Engine { get; } = new();
    public ObservableCollection<OverlayCardViewModel> Cards { get; } = [];
    public ObservableCollection<ProcessListItem> Processes { get; } = [];

    /// <summary>Raised on the dispatcher for each alert rule that fires.</summary>
    public event Action<AlertRule>? AlertFired;

    /// <summary>The engine's latest snapshot.</summary>
    [ObservableProperty] private MonitorSnapshot? _snapshot;

    [ObservableProperty] private ProcessListItem? _selectedProcess;

    /// <summary>Whether Monitor follows every process of the chosen name.</summary>
    [ObservableProperty] private bool _allInstances;

    public void SaveSettings() => Settings.Save(SettingsPath);

    public void ApplyEngineOptions()
    {
        Engine.Configure(TimeSpan.FromMilliseconds(Settings.IntervalMs), Settings.IncludeChildren, Settings.AutoReattach);
        // The sustain time counts in samples of the interval.
        _alerts.SustainSamples = (int)Math.Ceiling(Settings.AlertSustainSeconds * 1000.0 / Settings.IntervalMs);
    }

    /// <summary>Rebuilds the cards from the visible overlay metrics, in display order.</summary>
    public void RefreshOverlayCards()
    {
        Cards.Clear();
        foreach (var kind in OverlaySettings.AllMetrics.Where(Settings.Overlay.Metrics.Contains))
            Cards.Add(new OverlayCardViewModel(kind));
        if (Snapshot is not null)
            foreach (var card in Cards)
                card.Update(Snapshot.Sample);
    }

    [RelayCommand]
    private void RefreshProcesses()
    {
        Processes.Clear();
        foreach (var process in ProcessCatalog.List().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            Processes.Add(process);
    }

    [RelayCommand]
    private void Monitor()
    {
        if (SelectedProcess is { } p)
            Engine.SetTarget(AllInstances ? new TargetSpec(p.Name, AllInstances: true) : new TargetSpec(p.Name, p.Pid));
    }

    /// <summary>Starts the elevated network helper.</summary>
    [RelayCommand]
    private void StartNetwork() => Engine.Network.Start();

    private void OnSnapshot(MonitorSnapshot snapshot)
    {
        Snapshot = snapshot;
        foreach (var card in Cards)
            card.Update(snapshot.Sample);
        foreach (var rule in _alerts.Evaluate(snapshot.Sample, Settings.Alerts))
            AlertFired?.Invoke(rule);
    }

    public void Dispose() => Engine.Dispose();
}
