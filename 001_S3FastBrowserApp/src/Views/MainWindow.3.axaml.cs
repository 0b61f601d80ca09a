using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using S3FastBrowser.App.Localization;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

public partial class MainWindow : Window
{
    internal IDataTemplate NameCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildNameCell());

    internal IDataTemplate TransferActionsCellTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildTransferActionsCell());

    // Icon and name of an entry, with its key as tooltip
    private Control BuildNameCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Bind(ToolTip.TipProperty, new Binding("Item.Path.Key"));

        var icon = new PathIcon { Width = 14, Height = 14 };
        icon.Bind(PathIcon.DataProperty, new Binding("IconKey")
        {
            Converter = this.FindResource("IconGeometry") as IValueConverter
        });
        icon.Bind(TemplatedControl.ForegroundProperty, new Binding("BrushKey")
        {
            Converter = this.FindResource("IconBrush") as IValueConverter
        });
        panel.Children.Add(icon);

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(text);

        return panel;
    }

    // Pause / resume / cancel buttons of a transfer row
    private Control BuildTransferActionsCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(CreateTransferButton("tip_pause", "CanPause", "PauseItemCommand", "Icon.Pause", 11));
        panel.Children.Add(CreateTransferButton("tip_resume", "CanResume", "ResumeItemCommand", "Icon.Play", 11));
        panel.Children.Add(CreateTransferButton("tip_cancel", "CanCancel", "CancelItemCommand", "Icon.Close", 10));
        return panel;
    }

    private Button CreateTransferButton(string tipKey, string visibleWhen, string command, string iconKey, double iconSize)
    {
        var button = new Button();
        button.Classes.Add("nav");

        var tip = new TExtension(tipKey).ProvideValue(null!);
        if (tip is IBinding tipBinding)
            button.Bind(ToolTip.TipProperty, tipBinding);
        else
            ToolTip.SetTip(button, tip);

        button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());

        button.Content = new PathIcon
        {
            Width = iconSize,
            Height = iconSize,
            Data = this.FindResource(iconKey) as Geometry
        };
        return button;
    }
}
