namespace RigelMonitor.App.Services;

/// <summary>Where the app keeps its files.</summary>
public static class AppPaths
{
    /// <summary>The app's folder under the user's local application data.</summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RigelMonitor");
}
