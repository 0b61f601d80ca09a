using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3FastBrowser.App.Converters;

/// <summary>
/// Maps a semantic icon name to the matching "Icon.*" application resource.
/// An unknown name falls back to the generic file glyph rather than failing to render.
/// </summary>
public sealed class IconGeometryConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string value becomes "File", so "Folder" looks up "Icon.Folder" and null
        // looks up "Icon.File".
        var key = "Icon." + (value as string ?? "File");
        var app = Avalonia.Application.Current!;
        // Falls back to "Icon.File" if the requested key is missing, and returns null only when
        // that resource is missing too, so the icon draws nothing instead of throwing.
        return app.TryGetResource(key, null, out var geometry) ||
               app.TryGetResource("Icon.File", null, out geometry)
            ? geometry
            : null;
    }

    /// <summary>
    /// Only usable in one-way bindings.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Companion to <see cref="IconGeometryConverter"/>: maps the same semantic
/// icon-name strings to a fixed <see cref="SolidColorBrush"/> per icon.
/// Unknown names fall back to the neutral "File" brush.
/// </summary>
public sealed class IconBrushConverter : IValueConverter
{
    /// <summary>
    /// One static set of brushes is shared by every binding. Keys use the default case-sensitive
    /// comparer, so "folder" falls back to "File".
    /// </summary>
    private static readonly Dictionary<string, IBrush> Brushes = new()
    {
        ["Folder"] = new SolidColorBrush(Color.Parse("#E8B33B")),
        ["File"] = new SolidColorBrush(Color.Parse("#8A94A6")),
        ["Image"] = new SolidColorBrush(Color.Parse("#2EA66B")),
        ["Computer"] = new SolidColorBrush(Color.Parse("#4C8DF6")),
        ["Drive"] = new SolidColorBrush(Color.Parse("#6B7A90")),
        ["S3"] = new SolidColorBrush(Color.Parse("#FF9900")),
        ["Azure"] = new SolidColorBrush(Color.Parse("#0089D6")),
        ["Bucket"] = new SolidColorBrush(Color.Parse("#C27C2C")),
        ["Container"] = new SolidColorBrush(Color.Parse("#2F7BC0")),
        ["Check"] = new SolidColorBrush(Color.Parse("#2EA66B")),
        ["Alert"] = new SolidColorBrush(Color.Parse("#D64545")),
        ["Info"] = new SolidColorBrush(Color.Parse("#8A94A6")),
        ["Bolt"] = new SolidColorBrush(Color.Parse("#4C8DF6")),
        ["Dash"] = new SolidColorBrush(Color.Parse("#8A94A6")),
    };

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (!Brushes.TryGetValue(value as string ?? "File", out var brush))
            return Brushes["File"];
        return brush;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
