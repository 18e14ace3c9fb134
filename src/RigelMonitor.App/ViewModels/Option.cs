namespace RigelMonitor.App.ViewModels;

/// <summary>A combo-box item: the value and the label shown for it.</summary>
public sealed record Option<T>(T Value, string Label);
