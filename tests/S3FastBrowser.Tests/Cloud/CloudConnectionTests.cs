/*
 * Drives the main window's cloud features end to end: connection setup, browsing, search, create,
 * rename and delete, properties and hashes, share links, versions and snapshots, and preview. Each
 * scenario opens a window over one S3 or Azure connection with a new uniquely named bucket holding
 * a.txt and dir/b.txt. Commands are run only while enabled, as their buttons would be. Dialogs are
 * answered in advance through the fake dialogs' queue or callbacks, then results are checked
 * through the view models and read back through the provider.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.Core.Config;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Tests.App;
using static S3FastBrowser.Tests.Cloud.CloudHosts;
using static S3FastBrowser.Tests.TestEnvironment;

namespace S3FastBrowser.Tests.Cloud;

/// <summary>The main window's cloud jobs and their dialogs' view models, against moto (S3) and Azurite.</summary>
public class CloudConnectionTests
{
    /// <summary>
    /// Groups one open window with its fake dialogs, the cloud drive and a bucket path whose key is
    /// empty.
    /// </summary>
    private sealed record Session(MainWindowViewModel Vm, FakeDialogs Dialogs, DriveViewModel Drive, StoragePath Bucket)
    {
        public IStorageProvider Provider => Drive.Provider;
        /// <summary>
        /// A key ending in "/" is treated as a folder, so At("dir/") addresses the folder and
        /// At("a.txt") a file.
        /// </summary>
        public StoragePath At(string key) => Bucket.Child(key, key.EndsWith('/'));
    }

    /// <summary>A main window over one connection ("s3" or "azure") and a new bucket holding a.txt and dir/b.txt.</summary>
    private static async Task<Session> OpenAsync(string kind)
    {
        TestEnvironment.FreshDataDir();
        var services = new AppServices();
        services.Connections.Add(kind == "s3" ? S3Profile() : AzureProfile());
        var (vm, dialogs) = await OpenWindowAsync(services);
        // The drive after the first is taken as the one just added. "t" plus a hyphen-free GUID
        // gives 33 lowercase letters and digits, a name unique to this run and valid for both a
        // bucket and a container.
        var s = new Session(vm, dialogs, vm.Drives[1], new StoragePath("t" + Guid.NewGuid().ToString("N"), string.Empty));
        await s.Provider.CreateContainerAsync(s.Bucket.Container);
        await Put(s.Provider, s.At("a.txt"), "alpha");
        await Put(s.Provider, s.At("dir/b.txt"), "beta");
        return s;
    }

    /// <summary>
    /// Writes the text as one part covering every byte at offset 0, with the part's MD5 and then
    /// the whole object's MD5 on completion.
    /// </summary>
    private static async Task Put(IStorageProvider provider, StoragePath path, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        await using var writer = await provider.CreateWriterAsync(path, new WriteRequest(data.Length, data.Length, 1, "text/plain", null), default);
        await writer.WritePartAsync(1, 0, data, MD5.HashData(data), null, default);
        await writer.CompleteAsync(MD5.HashData(data), default);
    }

    private static async Task<string> Text(Session s, string key) => Encoding.UTF8.GetString(await ReadAll(s.Provider, s.At(key)));

    /// <summary>Runs a command as its button does: only while it is enabled.</summary>
    private static Task Run(IAsyncRelayCommand command)
    {
        // Fails the test if the command is disabled, instead of running code a button could not
        // reach.
        Assert.True(command.CanExecute(null));
        return command.ExecuteAsync(null);
    }

    /// <summary>Opens the folder and selects one item as a click in the list does.</summary>
    private static async Task<FileItemViewModel> Select(Session s, StoragePath folder, string name)
    {
        await s.Vm.NavigateAsync(s.Drive, folder);
        var item = s.Vm.Items.Single(i => i.Name == name);
        s.Vm.SelectedItem = item;
        // Sets both the current item and the selection list, since commands may read either.
        s.Vm.SetSelection([item]);
        return item;
    }

    [AvaloniaFact]
    public async Task A_connection_is_tested_validated_saved_edited_and_removed()
    {
        // The dialog view models are tested on their own first, with no window; the S3 connection
        // uses path-style addressing.
        var s3 = new ConnectionDialogViewModel(null) { Name = "moto", Endpoint = S3Profile().Endpoint!, AccessKey = "test", SecretKey = "test", ForcePathStyle = true };
        await Run(s3.TestCommand);
        Assert.True(s3.TestOk, s3.TestResult);
        var azure = new ConnectionDialogViewModel(null) { Name = "azurite", KindIndex = 1, ConnectionString = AzureProfile().ConnectionString! };
        await Run(azure.TestCommand);
        Assert.True(azure.TestOk, azure.TestResult);

        var good = s3.Endpoint;
        s3.Endpoint = "http://127.0.0.1:9";   // moto takes any secret: a dead port stands for a bad connection
        await Run(s3.TestCommand);
        azure.ConnectionString = Regex.Replace(azure.ConnectionString, "AccountKey=[^;]+", "AccountKey=" + Convert.ToBase64String(new byte[64]));
        await Run(azure.TestCommand);
        Assert.All([s3, azure], d => Assert.False(d.TestOk));
        // Both failures must carry the conn_test_failed prefix; it is trimmed because formatting
        // with an empty argument can leave whitespace.
        Assert.All([s3, azure], d => Assert.StartsWith(Loc.F("conn_test_failed", "").Trim(), d.TestResult));
        s3.Endpoint = "not a url";
        Assert.Equal(Loc.Get("conn_err_endpoint"), s3.Validate());
        s3.Name = " ";
        Assert.Equal(Loc.Get("conn_err_name"), s3.Validate());

        s3.Name = "moto";
        s3.Endpoint = good;
        // A new data folder, so the saved connection list starts empty before the new connection
        // is added through the window.
        TestEnvironment.FreshDataDir();
        var (vm, dialogs) = await OpenWindowAsync(new AppServices());
        // Answers are queued in the order the dialogs will ask for them; here the "new connection"
        // dialog returns this profile.
        dialogs.Answers.Enqueue(s3.BuildProfile());
        await Run(vm.NewConnectionCommand);
        var node = Assert.Single(vm.TreeRoots, n => n.Title == "moto");
        // Adding the connection switches to its drive; the test waits until that navigation has
        // finished.
        await Until(() => vm.CurrentDrive == node.Drive && !vm.IsBusy);
        Assert.Equal(good, Assert.Single(new AppServices().Connections).Endpoint);

        // The edit dialog starts from the existing profile, so only the name and access key
        // change. The identity ending in "|other" shows the provider was rebuilt with the new key.
        dialogs.Answers.Enqueue(new ConnectionDialogViewModel(node.Drive.Profile) { Name = "moto 2", AccessKey = "other" }.BuildProfile());
        await Run(vm.EditConnectionCommand);
        Assert.Equal("moto 2", node.Title);
        Assert.EndsWith("|other", node.Drive.Provider.Identity);
        Assert.Equal("moto 2:/", vm.AddressText);
        Assert.Equal("moto 2", Assert.Single(new AppServices().Connections).Name);

        // Confirms the removal; afterwards the window must fall back to the local drive.
        dialogs.Answers.Enqueue(true);
        await Run(vm.RemoveConnectionCommand);
        Assert.DoesNotContain(node, vm.TreeRoots);
        Assert.Empty(new AppServices().Connections);
        Assert.Same(vm.LocalDrive, vm.CurrentDrive);
    }

    [AvaloniaTheory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task Browses_buckets_folders_the_address_bar_and_search(string kind)
    {
        var s = await OpenAsync(kind);
        var tree = s.Vm.TreeRoots[1];
        // Expanding the tree node loads its buckets, so the test waits for the new one to appear.
        tree.IsExpanded = true;
        await Until(() => tree.Children.Any(c => c.Title == s.Bucket.Container));
        await s.Vm.NavigateAsync(s.Drive, StoragePath.Root);
        Assert.Contains(s.Vm.Items, i => i.Name == s.Bucket.Container && i.Item.Type == StorageItemType.Container);

        await s.Vm.NavigateAsync(s.Drive, s.Bucket);
        // Folders are listed before files.
        Assert.Equal(["dir", "a.txt"], s.Vm.Items.Select(i => i.Name));
        // An address typed without a trailing slash must resolve to the folder and be rewritten
        // with the slash.
        s.Vm.AddressText = $"{s.Drive.Name}:/{s.Bucket.Container}/dir";
        await Run(s.Vm.NavigateAddressCommand);
        Assert.Equal(s.At("dir/"), s.Vm.CurrentPath);
        Assert.Equal($"{s.Drive.Name}:/{s.Bucket.Container}/dir/", s.Vm.AddressText);
        Assert.Equal("b.txt", Assert.Single(s.Vm.Items).Name);

        await s.Vm.NavigateAsync(s.Drive, s.Bucket);
        // A wildcard search from the bucket reaches into subfolders; the hit's Location shows its
        // parent folder.
        s.Vm.SearchText = "b*";
        await Run(s.Vm.SearchCommand);
        var hit = Assert.Single(s.Vm.Items);
        Assert.Equal(s.At("dir/b.txt"), hit.Item.Path);
        Assert.Equal($"/{s.Bucket.Container}/dir/", hit.Location);
    }

    [AvaloniaTheory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task Creates_a_bucket_and_a_folder_renames_and_deletes(string kind)
    {
        var s = await OpenAsync(kind);
        await s.Vm.NavigateAsync(s.Drive, StoragePath.Root);
        var bucket = "n" + Guid.NewGuid().ToString("N");
        // The queued text answers the name prompt that NewContainer opens.
        s.Dialogs.Answers.Enqueue(bucket);
        await Run(s.Vm.NewContainerCommand);
        Assert.Contains(s.Vm.Items, i => i.Name == bucket);

        await s.Vm.NavigateAsync(s.Drive, s.Bucket);
        s.Dialogs.Answers.Enqueue("new");
        await Run(s.Vm.NewFolderCommand);
        Assert.Contains(s.Vm.Items, i => i.Name == "new" && i.IsDirectory);

        // A taken name is kept while its replace prompt goes unanswered.
        await Put(s.Provider, s.At("b.txt"), "beta");
        await Select(s, s.Bucket, "a.txt");
        s.Dialogs.Answers.Enqueue("b.txt");
        await Run(s.Vm.RenameCommand);
        // The listing is reloaded and a.txt reselected before the real rename.
        await Select(s, s.Bucket, "a.txt");
        s.Dialogs.Answers.Enqueue("renamed.txt");
        await Run(s.Vm.RenameCommand);
        // The rename finishes in the background, so the test waits until the listing shows it.
        await Until(() => s.Vm.Items.Any(i => i.Name == "renamed.txt") && s.Vm.Items.All(i => i.Name != "a.txt"));
        Assert.Equal("alpha", await Text(s, "renamed.txt"));
        Assert.Equal("beta", await Text(s, "b.txt"));

        // Each deletion is confirmed. Deleting "dir" must also remove dir/b.txt, as the final
        // check shows.
        foreach (var name in new[] { "renamed.txt", "dir" })
        {
            await Select(s, s.Bucket, name);
            s.Dialogs.Answers.Enqueue(true);
            await Run(s.Vm.DeleteCommand);
        }
        Assert.Equal(["new", "b.txt"], s.Vm.Items.Select(i => i.Name));
        Assert.Null(await s.Provider.GetItemAsync(s.At("dir/b.txt")));
    }

    [AvaloniaTheory]
    [InlineData("s3", "s3://{0}/a.txt", "props_etag_match")]
    [InlineData("azure", "/{0}/a.txt", "props_md5_match")]
    public async Task Shows_properties_with_hashes_and_copies_the_path(string kind, string path, string verdict)
    {
        var s = await OpenAsync(kind);
        var item = await Select(s, s.Bucket, "a.txt");
        PropertiesViewModel? props = null;
        // The callback waits for the properties to load and computes the hashes before returning,
        // so all entries exist once the command completes.
        s.Dialogs.OnProperties = async p =>
        {
            props = p;
            await Until(() => !p.IsLoading);
            await Run(p.ComputeHashCommand);
        };
        await Run(s.Vm.PropertiesCommand);

        string Entry(string key) => Assert.Single(props!.Entries, e => e.Key == key).Value;
        Assert.Equal(item.Item.ETag, Entry("ETag"));
        Assert.Equal("text/plain", Entry("Content-Type"));
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData("alpha"u8)), Entry(Loc.Get("props_md5_computed")));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("alpha"u8)), Entry(Loc.Get("props_sha256_computed")));
        Assert.Equal(Loc.Get(verdict), props!.HashStatus);

        await Run(s.Vm.CopyPathCommand);
        Assert.Equal(string.Format(path, s.Bucket.Container), s.Dialogs.Clipboard);
    }

    [AvaloniaTheory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task A_share_link_for_a_preset_or_custom_validity_serves_the_object(string kind)
    {
        var s = await OpenAsync(kind);
        await Select(s, s.Bucket, "a.txt");
        ShareLinkViewModel? share = null;
        s.Dialogs.OnShareLink = v => { share = v; return Task.CompletedTask; };
        await Run(s.Vm.ShareLinkCommand);
        using var http = new HttpClient();

        // Index 1 is a preset validity; the last index selects custom hours.
        share!.ExpiryIndex = 1;
        await Run(share.GenerateCommand);
        Assert.False(share.IsError, share.Status);
        Assert.Equal("alpha", await http.GetStringAsync(share.Result));

        share.ExpiryIndex = share.ExpiryOptions.Length - 1;
        // One hour beyond the provider's maximum validity must be refused; 30 hours must pass.
        share.CustomHours = (decimal)s.Provider.MaxShareLinkValidity!.Value.TotalHours + 1;
        await Run(share.GenerateCommand);
        Assert.True(share.IsError);
        Assert.StartsWith(Loc.Get("share_invalid_validity"), share.Status);
        share.CustomHours = 30;
        await Run(share.GenerateCommand);
        Assert.False(share.IsError, share.Status);
        Assert.Equal("alpha", await http.GetStringAsync(share.Result));
    }

    private static async Task<VersionsViewModel> VersionsOf(Session s, string name)
    {
        await Select(s, s.Bucket, name);
        VersionsViewModel? versions = null;
        s.Dialogs.OnVersions = v => { versions = v; return Task.CompletedTask; };
        await Run(s.Vm.VersionsCommand);
        // Versions are loaded only through Refresh, so it is run before returning.
        await Run(versions!.RefreshCommand);
        return versions;
    }

    [AvaloniaFact]
    public async Task Lists_downloads_and_restores_an_older_S3_version()
    {
        var s = await OpenAsync("s3");
        // Versioning is switched on directly through the S3 client before the two writes, so v.txt
        // gets two versions.
        using (var client = S3Client())
            await client.PutBucketVersioningAsync(new PutBucketVersioningRequest
            { BucketName = s.Bucket.Container, VersioningConfig = new S3BucketVersioningConfig { Status = VersionStatus.Enabled } });
        await Put(s.Provider, s.At("v.txt"), "one");
        await Put(s.Provider, s.At("v.txt"), "two");

        var versions = await VersionsOf(s, "v.txt");
        Assert.Equal(2, versions.Versions.Count);
        versions.Selected = Assert.Single(versions.Versions, r => !r.Version.IsLatest);
        var file = Path.Combine(TestEnvironment.NewFolder(), "old.txt");
        // The queued path answers the save prompt for the older version.
        s.Dialogs.Answers.Enqueue(file);
        await Run(versions.DownloadCommand);
        Assert.Equal("one", File.ReadAllText(file));

        // Restoring is confirmed; it must add a third version whose content is the old "one".
        s.Dialogs.Answers.Enqueue(true);
        await Run(versions.RestoreCommand);
        Assert.False(versions.IsError, versions.Status);
        Assert.Equal(3, versions.Versions.Count);
        Assert.Equal("one", await Text(s, "v.txt"));
    }

    [AvaloniaFact]
    public async Task Takes_and_lists_an_Azure_snapshot()
    {
        var s = await OpenAsync("azure");
        var versions = await VersionsOf(s, "a.txt");
        Assert.True(versions.CanSnapshot);

        await Run(versions.SnapshotCommand);

        Assert.False(versions.IsError, versions.Status);
        // The listing must hold the blob's version plus one snapshot; sorting removes any
        // dependence on listing order.
        Assert.Equal([ObjectVersionKind.Version, ObjectVersionKind.Snapshot], versions.Versions.Select(v => v.Version.Kind).Order());
    }

    [AvaloniaTheory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task Previews_a_text_file_and_downloads_it_to_open_externally(string kind)
    {
        var s = await OpenAsync(kind);
        await Select(s, s.Bucket, "a.txt");
        // Turning on the preview loads the selected file, so the test waits for its text.
        s.Vm.ShowPreview = true;
        await Until(() => s.Vm.Preview.Text != null);
        Assert.Equal("alpha", s.Vm.Preview.Text);

        await Run(s.Vm.OpenExternalCommand);
        // Opening externally downloads through a transfer job into the app's temp folder, so the
        // test waits for that job to finish.
        await Until(() => s.Vm.Transfers.Items.Count == 1 && s.Vm.Transfers.Items[0].Job.IsFinished);
        var job = s.Vm.Transfers.Items[0].Job;
        Assert.True(job.DestinationPath.IsInside(LocalStorageProvider.FromPhysical(AppPaths.TempDirectory, true)));
        Assert.Equal("alpha", File.ReadAllText(LocalStorageProvider.ToPhysical(job.DestinationPath)));
    }
}
