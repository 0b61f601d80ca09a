using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless.XUnit;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Transfers;
using static S3FastBrowser.Tests.TestEnvironment;

namespace S3FastBrowser.Tests.App;

/// <summary>The explorer's jobs on the local disk, driven through the main window's view model.</summary>
public class LocalExplorerTests
{
    /// <summary>
    /// Jobs collects every transfer the services start and is locked on each access.
    /// </summary>
    private sealed record Ctx(MainWindowViewModel Vm, FakeDialogs Dialogs, List<TransferJob> Jobs, string Dir);

    /// <summary>A fresh window over a new temp folder holding a.txt ("hello") and sub/b.txt, opened there.</summary>
    private static async Task<Ctx> OpenAsync()
    {
        TestEnvironment.FreshDataDir();
        var dir = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "bee");
        var services = new AppServices();
        var jobs = new List<TransferJob>();
        // The handler and the test may touch the list from different threads, hence the lock.
        services.Transfers.JobAdded += j => { lock (jobs) jobs.Add(j); };
        var (vm, dialogs) = await OpenWindowAsync(services);
        await vm.NavigateAsync(vm.LocalDrive, Local(dir));
        return new Ctx(vm, dialogs, jobs, dir);
    }

    private static StoragePath Local(string dir) => LocalStorageProvider.FromPhysical(dir, true);

    private static FileItemViewModel Item(MainWindowViewModel vm, string name) => vm.Items.Single(i => i.Name == name);

    private static void Select(MainWindowViewModel vm, params string[] names)
    {
        var items = names.Select(n => Item(vm, n)).ToList();
        // SelectedItem is set to the first name and the full selection is set after it.
        vm.SelectedItem = items[0];
        vm.SetSelection(items);
    }

    /// <summary>Waits for every queued transfer to finish and (unless told not to) shows the folder afresh.</summary>
    private static async Task SettleAsync(Ctx c, bool refresh = true)
    {
        // At least one job is required, because an empty list would count as all finished before
        // any paste had queued.
        await Until(() => { lock (c.Jobs) return c.Jobs.Count > 0 && c.Jobs.All(j => j.IsFinished); });
        // A failed, skipped or cancelled job fails the test.
        lock (c.Jobs) Assert.All(c.Jobs, j => Assert.Equal(TransferState.Completed, j.State));
        // Cleared so the next settle waits only for new jobs.
        lock (c.Jobs) c.Jobs.Clear();
        if (refresh) await c.Vm.RefreshCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task Tree_and_grid_browse_folders_with_back_forward_up_and_refresh()
    {
        var c = await OpenAsync();
        var vm = c.Vm;
        await vm.NavigateAsync(vm.LocalDrive, StoragePath.Root);
        var target = Local(c.Dir);

        // Down the tree: drive -> volume -> each folder of the key.
        var node = vm.TreeRoots[0];
        // The volume root (container with an empty key) comes first, then one directory per key
        // segment. A key "a/b/" gives root, a/ and a/b/.
        var wanted = new List<StoragePath> { new(target.Container, "") };
        foreach (var seg in target.Key.TrimEnd('/').Split('/'))
            wanted.Add(wanted[^1].Child(seg, true));
        foreach (var path in wanted)
        {
            // Children load asynchronously after expanding, hence the wait.
            node.IsExpanded = true;
            var parent = node;
            await Until(() => parent.Children.Any(n => n.Path == path));
            node = parent.Children.Single(n => n.Path == path);
        }
        vm.SelectedTreeNode = node;
        await Until(() => vm.CurrentPath == target && !vm.IsBusy);
        // Folders are listed before files.
        Assert.Equal(new[] { "sub", "a.txt" }, vm.Items.Select(i => i.Name));

        await vm.OpenItemAsync(Item(vm, "sub"));
        Assert.Equal("b.txt", Assert.Single(vm.Items).Name);
        await vm.GoBackCommand.ExecuteAsync(null);
        Assert.Equal(target, vm.CurrentPath);
        await vm.GoForwardCommand.ExecuteAsync(null);
        Assert.Equal(target.Child("sub", true), vm.CurrentPath);
        await vm.GoUpCommand.ExecuteAsync(null);
        Assert.Equal(target, vm.CurrentPath);

        File.WriteAllText(Path.Combine(c.Dir, "new.txt"), "x");
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Contains(vm.Items, i => i.Name == "new.txt");
    }

    [AvaloniaFact]
    public async Task Address_bar_and_goto_open_folders_and_an_invalid_address_is_reported_and_put_back()
    {
        var c = await OpenAsync();
        var vm = c.Vm;
        await vm.NavigateAsync(vm.LocalDrive, StoragePath.Root);

        vm.AddressText = Path.Combine(c.Dir, "sub");
        await vm.NavigateAddressCommand.ExecuteAsync(null);
        Assert.Equal(Local(Path.Combine(c.Dir, "sub")), vm.CurrentPath);

        var bad = Path.Combine(c.Dir, "missing");
        vm.AddressText = bad;
        await vm.NavigateAddressCommand.ExecuteAsync(null);
        // The error names the bad path, and the address bar goes back to the current folder.
        Assert.Contains(bad, Assert.Single(c.Dialogs.Messages));
        Assert.Equal(Path.Combine(c.Dir, "sub"), vm.AddressText);

        // The go-to dialog takes its path from the queued answer.
        c.Dialogs.Answers.Enqueue(c.Dir);
        await vm.GotoDialogCommand.ExecuteAsync(null);
        Assert.Equal(Local(c.Dir), vm.CurrentPath);
        Assert.Equal(c.Dir, vm.AddressText);
    }

    [AvaloniaFact]
    public async Task Wildcard_search_lists_matches_below_the_folder_and_clearing_it_shows_the_folder_again()
    {
        var c = await OpenAsync();
        var vm = c.Vm;

        // "B*" matches b.txt without regard to case in a subfolder. Location is the folder holding
        // the hit.
        vm.SearchText = "B*";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.True(vm.IsSearchMode);
        var hit = Assert.Single(vm.Items);
        Assert.Equal("b.txt", hit.Name);
        Assert.Equal(Path.Combine(c.Dir, "sub"), hit.Location);

        await vm.ClearSearchCommand.ExecuteAsync(null);
        Assert.False(vm.IsSearchMode);
        Assert.Equal(new[] { "sub", "a.txt" }, vm.Items.Select(i => i.Name));
    }

    [AvaloniaFact]
    public async Task New_folder_rename_and_delete_change_the_disk_after_the_prompts()
    {
        var c = await OpenAsync();
        var vm = c.Vm;

        // The invalid name is refused with a message and creates nothing, and the next queued
        // answer serves the next prompt.
        c.Dialogs.Answers.Enqueue("x/y");
        await vm.NewFolderCommand.ExecuteAsync(null);
        Assert.Equal("Names cannot contain / or \\.", Assert.Single(c.Dialogs.Messages));
        Assert.False(Directory.Exists(Path.Combine(c.Dir, "x")));
        c.Dialogs.Answers.Enqueue("made");
        await vm.NewFolderCommand.ExecuteAsync(null);
        Assert.True(Directory.Exists(Path.Combine(c.Dir, "made")));
        Assert.Contains(vm.Items, i => i.Name == "made" && i.IsDirectory);

        Select(vm, "a.txt");
        c.Dialogs.Answers.Enqueue("renamed.txt");
        await vm.RenameCommand.ExecuteAsync(null);
        Select(vm, "sub");
        c.Dialogs.Answers.Enqueue("sub2");
        await vm.RenameCommand.ExecuteAsync(null);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(c.Dir, "renamed.txt")));
        Assert.True(File.Exists(Path.Combine(c.Dir, "sub2", "b.txt")));
        // Folders first, then files, each by name.
        Assert.Equal(new[] { "made", "sub2", "renamed.txt" }, vm.Items.Select(i => i.Name));

        Select(vm, "sub2", "renamed.txt");
        // Answering no to the confirmation leaves both items in place.
        c.Dialogs.Answers.Enqueue(false);
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Items.Count);
        Select(vm, "sub2", "renamed.txt");
        c.Dialogs.Answers.Enqueue(true);
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.False(Directory.Exists(Path.Combine(c.Dir, "sub2")));
        Assert.False(File.Exists(Path.Combine(c.Dir, "renamed.txt")));
        Assert.Equal("made", Assert.Single(vm.Items).Name);
    }

    [AvaloniaFact]
    public async Task Cut_copy_and_paste_between_folders_and_a_paste_into_the_same_folder_makes_copy_names()
    {
        var c = await OpenAsync();
        var vm = c.Vm;
        var other = TestEnvironment.NewFolder();

        // Cut then paste moves the folder, so the source must be gone.
        Select(vm, "sub");
        await vm.CutCommand.ExecuteAsync(null);
        await vm.NavigateAsync(vm.LocalDrive, Local(other));
        await vm.PasteCommand.ExecuteAsync(null);
        await SettleAsync(c);
        Assert.Equal("bee", File.ReadAllText(Path.Combine(other, "sub", "b.txt")));
        Assert.False(Directory.Exists(Path.Combine(c.Dir, "sub")));

        await vm.GoBackCommand.ExecuteAsync(null);
        Select(vm, "a.txt");
        await vm.CopyCommand.ExecuteAsync(null);
        // Copy also puts the file's path on the clipboard file list.
        Assert.Equal(new[] { Path.Combine(c.Dir, "a.txt") }, c.Dialogs.ClipboardFiles);
        await vm.PasteCommand.ExecuteAsync(null);
        await SettleAsync(c);
        // A second paste into the same folder numbers the copy "(2)".
        await vm.PasteCommand.ExecuteAsync(null);
        await SettleAsync(c);
        Assert.Equal(new[] { "a - Copy (2).txt", "a - Copy.txt", "a.txt" }, vm.Items.Select(i => i.Name).Order());

        // Pasting into the other folder has no clash, so the name stays the same and the source
        // remains.
        await vm.GoForwardCommand.ExecuteAsync(null);
        await vm.PasteCommand.ExecuteAsync(null);
        await SettleAsync(c);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(other, "a.txt")));
        Assert.True(File.Exists(Path.Combine(c.Dir, "a.txt")));
    }

    [AvaloniaFact]
    public async Task Copy_path_and_properties_give_the_file_path_and_its_hashes()
    {
        var c = await OpenAsync();
        var vm = c.Vm;
        Select(vm, "a.txt");

        await vm.CopyPathCommand.ExecuteAsync(null);
        Assert.Equal(Path.Combine(c.Dir, "a.txt"), c.Dialogs.Clipboard);

        PropertiesViewModel? shown = null;
        // The hash is computed inside the hook, before the properties dialog returns.
        c.Dialogs.OnProperties = async p => { shown = p; await p.ComputeHashCommand.ExecuteAsync(null); };
        await vm.PropertiesCommand.ExecuteAsync(null);
        string Entry(string key) => shown!.Entries.Single(e => e.Key == key).Value;
        var bytes = Encoding.UTF8.GetBytes("hello");
        // Expected hashes are computed from the same bytes rather than written out.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(bytes)), Entry("MD5 (computed)"));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), Entry("SHA-256 (computed)"));
    }

    [AvaloniaFact]
    public async Task A_share_link_on_a_drive_without_a_maximum_validity_is_refused_with_a_message()
    {
        var c = await OpenAsync();
        // The local drive has no maximum validity, so generating a link must fail.
        var share = new ShareLinkViewModel([Item(c.Vm, "a.txt")], c.Dialogs.SetClipboardTextAsync);

        await share.GenerateCommand.ExecuteAsync(null);

        Assert.True(share.IsError);
        Assert.StartsWith(S3FastBrowser.Core.Localization.Loc.Get("share_invalid_validity"), share.Status);
    }

    [AvaloniaFact]
    public async Task Selection_text_preview_of_text_and_image_and_the_pane_toggles()
    {
        var c = await OpenAsync();
        var vm = c.Vm;
        File.WriteAllBytes(Path.Combine(c.Dir, "dot.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        await vm.RefreshCommand.ExecuteAsync(null);

        Select(vm, "a.txt");
        // 5 B is the length of "hello".
        Assert.Equal("1 item selected · 5 B", vm.SelectionText);
        Select(vm, "sub", "a.txt", "dot.png");
        // The folder adds nothing to the size, so only the two files are summed.
        Assert.Equal("3 items selected · " + Format.Bytes(5 + new FileInfo(Path.Combine(c.Dir, "dot.png")).Length), vm.SelectionText);

        Assert.False(vm.ShowPreview);
        vm.TogglePreviewCommand.Execute(null);
        Assert.True(vm.ShowPreview);
        Select(vm, "a.txt");
        await Until(() => vm.Preview.Text == "hello");
        Select(vm, "dot.png");
        await Until(() => vm.Preview.Image != null);
        Assert.Null(vm.Preview.Text);

        // A folder selected while a file's preview loads takes the spinner down.
        System.ComponentModel.PropertyChangedEventHandler toFolder = (_, e) =>
        {
            // The selection switches to the folder the moment the preview starts loading.
            if (e.PropertyName == nameof(vm.Preview.IsLoading) && vm.Preview.IsLoading) Select(vm, "sub");
        };
        vm.Preview.PropertyChanged += toFolder;
        Select(vm, "a.txt");
        await Until(() => vm.Preview.Title == "sub");
        // Detached before the assertion so later selection changes do not trigger it.
        vm.Preview.PropertyChanged -= toFolder;
        Assert.False(vm.Preview.IsLoading);

        // The transfers pane starts shown.
        Assert.True(vm.ShowTransfers);
        vm.ToggleTransfersCommand.Execute(null);
        Assert.False(vm.ShowTransfers);
    }

    [AvaloniaFact]
    public async Task Drag_out_gives_the_local_path_and_drops_copy_in_from_the_os_and_move_onto_a_tree_folder()
    {
        var c = await OpenAsync();
        var vm = c.Vm;
        var file = Item(vm, "a.txt");
        Assert.True(vm.CanDragOut(new[] { file }));
        // On the local drive, staging returns the file's own path without copying.
        Assert.Equal(Path.Combine(c.Dir, "a.txt"), vm.StageForDragOut(file));

        var outside = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(outside, "o.txt"), "out");
        Directory.CreateDirectory(Path.Combine(outside, "od"));
        File.WriteAllText(Path.Combine(outside, "od", "d.txt"), "deep");
        await vm.CopyLocalPathsHereAsync(new[] { Path.Combine(outside, "o.txt"), Path.Combine(outside, "od") });
        // No manual refresh here, because the test checks that the finished jobs reload the folder
        // themselves.
        await SettleAsync(c, refresh: false);
        await Until(() => vm.Items.Any(i => i.Name == "od") && vm.Items.Any(i => i.Name == "o.txt"));   // the finished jobs reload the folder
        Assert.Equal("out", File.ReadAllText(Path.Combine(c.Dir, "o.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(c.Dir, "od", "d.txt")));
        // Copying in leaves the source untouched.
        Assert.True(File.Exists(Path.Combine(outside, "o.txt")));

        Select(vm, "a.txt", "o.txt");
        // A move onto a tree node built for "sub".
        await vm.DropOnTreeNodeAsync(new TreeNodeViewModel(vm.LocalDrive, Local(Path.Combine(c.Dir, "sub")), TreeNodeKind.Folder), move: true);
        await SettleAsync(c);
        Assert.Equal(new[] { "a.txt", "b.txt", "o.txt" }, Directory.GetFiles(Path.Combine(c.Dir, "sub")).Select(Path.GetFileName).Order());
        // The moved files have left the current folder.
        Assert.Equal(new[] { "od", "sub" }, vm.Items.Select(i => i.Name));
    }
}
