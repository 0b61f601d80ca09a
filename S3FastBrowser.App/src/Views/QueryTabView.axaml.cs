using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

/// <summary>One query tab: editor, copilot row and the result grid.</summary>
public partial class QueryTabView : UserControl
{
    private QueryTabViewModel? _vm;

    public QueryTabView()
    {
        InitializeComponent();
        // Runs the selection when there is one, else the whole editor.
        RunButton.Click += (_, _) => _vm?.RunCommand.Execute(Editor.SelectedText);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as QueryTabViewModel;
        if (_vm != null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        BuildColumns();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QueryTabViewModel.Columns)) BuildColumns();
    }

    /// <summary>One text column per result column; each row is a string[] in column order.</summary>
    private void BuildColumns()
    {
        ResultGrid.Columns.Clear();
        if (_vm is null) return;
        for (var i = 0; i < _vm.Columns.Count; i++)
        {
            var index = i;
            var column = _vm.Columns[i];
            ResultGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Name,
                Binding = new Binding(".")
                {
                    Converter = new FuncValueConverter<string[]?, string?>(row =>
                        row is not null && index < row.Length ? row[index] : null),
                },
            });
        }
    }
}
