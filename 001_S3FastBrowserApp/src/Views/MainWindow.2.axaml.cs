using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace S3FastBrowser.App.Views;

public partial class MainWindow : Window
{
    private partial class TemplateBuilders
    {
        // Icon and name row with a hit-testable transparent background
        public static Control BuildIconLabelItem(IResourceHost resources)
        {
            // The background is transparent (alpha 0) but not null, so the empty gap between icon
            // and text still receives pointer hits; a null background would let clicks fall
            // through there.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };
            panel.Children.Add(CreateIcon(resources, "Icon", "IconColor"));
            panel.Children.Add(CreateLabel("Name"));
            return panel;
        }

        // Tab header with icon and title
        public static Control BuildTabHeader(IResourceHost resources)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(10, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            panel.Children.Add(CreateIcon(resources, "Icon", "IconColor"));
            panel.Children.Add(CreateLabel("Title"));
            return panel;
        }

        public static Control BuildQueryTabContent()
        {
            return new QueryTabView();
        }

        // Progress bar with a small status line below it
        public static Control BuildProgressCell()
        {
            var grid = new Grid
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };

            // MinHeight matches Height so the theme's default minimum cannot make the bar taller
            // than 6.
            var bar = new ProgressBar
            {
                Height = 6,
                MinHeight = 6,
            };
            // Binds to the row's Progress value; the bar keeps its default range, so Progress is
            // shown against that range as is.
            bar.Bind(RangeBase.ValueProperty, new Binding("Progress"));
            grid.Children.Add(bar);

            var status = new TextBlock
            {
                FontSize = 11,
            };
            // Row 1 places the status line under the bar; both rows are Auto so the cell is only
            // as tall as its content.
            Grid.SetRow(status, 1);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Classes.Add("muted");
            grid.Children.Add(status);

            return grid;
        }

        private static PathIcon CreateIcon(IResourceHost resources, string geometryPath, string brushPath)
        {
            var icon = new PathIcon
            {
                Width = 16,
                Height = 16,
            };
            // Both converters are looked up by key on each call; if a key is missing or the
            // resource is not an IValueConverter, the "as" cast yields null and the raw bound
            // value is used unconverted.
            icon.Bind(PathIcon.DataProperty, new Binding(geometryPath)
            {
                Converter = resources.FindResource("IconGeometry") as IValueConverter,
            });
            icon.Bind(TemplatedControl.ForegroundProperty, new Binding(brushPath)
            {
                Converter = resources.FindResource("IconBrush") as IValueConverter,
            });
            return icon;
        }

        private static TextBlock CreateLabel(string textPath)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding(textPath));
            label.VerticalAlignment = VerticalAlignment.Center;
            // Long names are cut with an ellipsis instead of wrapping, keeping each row one line
            // high.
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            return label;
        }
    }
}
