using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.App.Views;

namespace S3FastBrowser.Tests.App;

/// <summary>
/// Drives the real main window headlessly: panels, listing, address-box navigation, then a query
/// tab run by a mouse click and closed by keyboard.
/// </summary>
public class MainWindowViewTests
{
    [AvaloniaFact]
    public async Task Main_window_lays_out_its_panels_lists_the_folder_and_the_address_box_navigates()
    {
        TestEnvironment.FreshDataDir();
        var vm = new MainWindowViewModel(new AppServices()) { Dialogs = new FakeDialogs() };
        var window = new MainWindow(vm);
        window.Show();
        await vm.InitializeAsync();

        var panels = window.GetVisualDescendants().OfType<UserControl>().Select(c => c.GetType()).ToHashSet();
        Assert.Subset(panels, new HashSet<Type> { typeof(ConnPanel), typeof(ToolbarPanel), typeof(FileListPanel),
            typeof(TransfersPanel), typeof(StatusBarPanel), typeof(PageRowsPanel), typeof(GlobalSettingsPanel) });
        var files = window.GetVisualDescendants().OfType<FileListPanel>().Single();
        var grid = files.FindControl<DataGrid>("Grid")!;
        Assert.NotEmpty(vm.Items);
        Assert.Same(vm.Items, grid.ItemsSource);
        Assert.Contains(window.GetVisualDescendants().OfType<TreeViewItem>().SelectMany(i => i.GetVisualDescendants().OfType<TextBlock>()),
            t => t.Text == vm.LocalDrive.Name);

        var dir = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(dir, "hello.txt"), "hi");
        var address = files.FindControl<TextBox>("AddressBox")!;
        address.Focus();
        address.SelectAll();
        // Typing into the focused box with everything selected replaces the current address with
        // the new folder path.
        window.KeyTextInput(dir);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // ExecutionTask is only set once Enter has started the command, so this throws if the key
        // press did not reach it.
        await vm.NavigateAddressCommand.ExecutionTask!;
        // Rows are only realized as TextBlocks after a layout pass, so the grid check below needs
        // it.
        window.UpdateLayout();

        Assert.Equal("hello.txt", Assert.Single(vm.Items).Name);
        Assert.Contains(grid.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "hello.txt");

        File.WriteAllText(Path.Combine(dir, "t.csv"), "a\n1\n");
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SelectedItem = vm.Items.Single(i => i.Name == "t.csv");
        await vm.QueryCommand.ExecuteAsync(null);
        window.UpdateLayout();
        var view = window.GetVisualDescendants().OfType<QueryTabView>().Single(v => v.IsEffectivelyVisible);
        Assert.Same(vm.ActiveQuery, view.DataContext);

        // A click on Run runs the editor's selection, which the click must not clear first.
        var tab = vm.ActiveQuery!;
        tab.Sql = "SELECT 1 AS first;\nSELECT 2 AS second";
        var editor = view.FindControl<TextBox>("Editor")!;
        editor.Focus();
        (editor.SelectionStart, editor.SelectionEnd) = (tab.Sql.IndexOf("SELECT 2"), tab.Sql.Length);
        var run = view.FindControl<Button>("RunButton")!;
        // Centre of the button in window coordinates, so the click goes through hit-testing and
        // focus change like a real one.
        var at = run.TranslatePoint(new Point(run.Bounds.Width / 2, run.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await tab.RunCommand.ExecutionTask!;
        Assert.Equal("second", Assert.Single(tab.Columns).Name);
        // Ctrl+F4 closes the tab in front; with the single query tab open, none remain.
        window.KeyPress(Key.F4, RawInputModifiers.Control, PhysicalKey.F4, null);
        Assert.Empty(vm.QueryTabs);
        window.Close();
    }
}
