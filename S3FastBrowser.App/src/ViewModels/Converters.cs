using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3FastBrowser.App.ViewModels;

/// <summary>Value converters used by the desktop bindings.</summary>
public static class Converters
{
    /// <summary>True → green, false → red.</summary>
    public static readonly IValueConverter OkBrush = new FuncValueConverter<bool, IBrush>(ok =>
        ok ? new SolidColorBrush(Color.Parse("#2EA66B")) : new SolidColorBrush(Color.Parse("#D64545")));
}
