using System.ComponentModel;
using System.Collections.Concurrent;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.App.Localization;

/// <summary>A single re-localizing value: keeps every subscriber updated when Loc.LanguageChanged fires.</summary>
public sealed class LocString : INotifyPropertyChanged
{
    private static readonly ConcurrentDictionary<string, LocString> Instances = new();

    static LocString()
    {
        Loc.LanguageChanged += () =>
        {
            // Always marshalled to the UI thread so bindings refresh there.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                foreach (var v in Instances.Values)
                    v.PropertyChanged?.Invoke(v, new PropertyChangedEventArgs(nameof(Value)));
            });
        };
    }

    private LocString(string key) { Key = key; }

    public string Key { get; }
    public string Value => Loc.Get(Key);

    public event PropertyChangedEventHandler? PropertyChanged;

    public static LocString For(string key) => Instances.GetOrAdd(key, static k => new LocString(k));
}

/// <summary>
/// `{loc:T tb_search}` — resolves at XAML-construction time but
/// stays wired to Loc.LanguageChanged for the rest of the window's life.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) { Key = key; }

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new Binding(nameof(LocString.Value))
        {
            Source = LocString.For(Key),
            Mode = BindingMode.OneWay,
        };
    }
}
