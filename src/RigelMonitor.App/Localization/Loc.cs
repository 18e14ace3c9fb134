using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Markup;

namespace RigelMonitor.App.Localization;

/// <summary>A language the app offers.</summary>
public sealed record Language(string Code, string Name);

/// <summary>
/// The UI strings of the current language, one embedded JSON map per language. Views bind
/// through the indexer, so a switch updates them at once.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    public static IReadOnlyList<Language> Languages { get; } = [new("en", "English"), new("pt-BR", "Português (Brasil)")];

    private Dictionary<string, string> _strings = Load("en");

    public event Action? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The current language's text for a key; the key itself when it has none.</summary>
    public static string T(string key) => Instance._strings.GetValueOrDefault(key, key);

    public string this[string key] => T(key);

    public void SetLanguage(string code)
    {
        _strings = Load(code);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        LanguageChanged?.Invoke();
    }

    private static Dictionary<string, string> Load(string code)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(code + ".json")
            ?? Assembly.GetExecutingAssembly().GetManifestResourceStream("en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}

/// <summary>XAML's <c>{l:Loc Key}</c>: a binding to the key's text in the current language.</summary>
public sealed class LocExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}
