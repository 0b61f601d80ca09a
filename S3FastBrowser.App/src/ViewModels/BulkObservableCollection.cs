using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// An observable collection that takes many items at once and raises one Reset for them, instead
/// of one notification per item (the DataGrid treats an Add as a single item).
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        var added = false;
        foreach (var item in items)
        {
            Items.Add(item);
            added = true;
        }
        if (added) RaiseReset();
    }

    /// <summary>Replaces the whole content with <paramref name="items"/>.</summary>
    public void ResetWith(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        RaiseReset();
    }

    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
