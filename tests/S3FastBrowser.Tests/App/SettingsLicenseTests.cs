/*
 * Tests the settings dialog, the licence gate and activation window, trial day counting, the About
 * dialog and the update checker, mostly in a headless Avalonia app. Each UI test starts from a
 * fresh data folder and builds AppServices over it, so anything saved can be read back by a second
 * AppServices. Dialog fakes are swapped for real views where a test needs the real controls, and
 * those views are driven by raising Click events on named buttons. Language and theme are
 * process-wide, so the settings test puts them back in a finally block.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.App.Views;
using S3FastBrowser.Core.Licensing;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Updates;
using S3FastBrowser.Tests.Core;
using AppRoot = S3FastBrowser.App.App;

namespace S3FastBrowser.Tests.App;

public class SettingsLicenseTests
{
    /// <summary>
    /// Raises the routed Click event on the named button, so its handlers run as they would for a
    /// real click; a wrong name throws on the null-forgiving dereference.
    /// </summary>
    private static void Click(Window w, string button) => w.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Settings_dialog_shows_the_saved_values_refuses_a_bad_proxy_and_applies_what_it_saves()
    {
        TestEnvironment.FreshDataDir();
        // Settings are saved through one AppServices and loaded by a second one, so the dialog
        // shows what was stored on disk rather than an object still held in memory.
        var seed = new AppServices();
        seed.Settings = new TransferSettings { PartSizeMB = 64, ParallelParts = 3, ParallelFiles = 2, MaxBufferMemoryMB = 512, MaxRetries = 7,
            BandwidthLimitMBps = 12.5, VerifyIntegrity = false, Theme = "Light", Language = "en", CheckForUpdates = false };
        seed.SaveSettings();
        var services = new AppServices();
        var (vm, fakes) = await TestEnvironment.OpenWindowAsync(services);
        var dir = TestEnvironment.NewFolder();
        // The dot-prefixed file must stay out of the listing while hidden local files are off;
        // switching the setting on later has to make it appear.
        File.WriteAllText(Path.Combine(dir, ".dotfile"), "x");
        File.WriteAllText(Path.Combine(dir, "plain.txt"), "x");
        await vm.NavigateAsync(vm.LocalDrive, LocalStorageProvider.FromPhysical(dir, directory: true));
        Assert.DoesNotContain(vm.Items, i => i.Name == ".dotfile");
        // A deliberately wrong label, so the later assertion can only pass if the language change
        // relabels the drive.
        vm.LocalDrive.Name = "stale";
        var owner = new Window();
        owner.Show();
        // The fake settings dialog is replaced by the real view and view model, so validation and
        // the Save button's close behaviour are really exercised; the callback returns whatever
        // the dialog yields.
        fakes.OnSettings = (current, license) =>
        {
            // As DialogService.EditSettingsAsync builds and reads it.
            var d = new SettingsDialogViewModel(current, license);
            var dialog = new SettingsDialog { DataContext = d };
            dialog.ShowTab(SettingsTab.General);
            // ShowDialog returns a task that completes when the dialog closes; it is read with
            // Result only after Save has closed the window, so the read does not block.
            var result = dialog.ShowDialog<TransferSettings?>(owner);
            // Numbers come back as decimals. The theme "Light" maps to index 1 and "en" to
            // language index 2, since index 0 sits before the entries of Loc.Languages, as the pt
            // index below shows.
            Assert.Equal((64m, 3m, 2m, 512m, 7m, 12.5m, false, 1, 2, false),
                (d.PartSizeMB, d.ParallelParts, d.ParallelFiles, d.MaxBufferMemoryMB, d.MaxRetries, d.BandwidthLimitMBps,
                 d.VerifyIntegrity, d.ThemeIndex, d.LanguageIndex, d.CheckForUpdates));
            Assert.False(d.IsManualProxy);
            // A manual proxy with a non-http scheme has to be refused on Save, leaving the error
            // text set and the dialog open.
            d.ProxyModeIndex = (int)ProxyMode.Manual;
            d.ProxyUrl = "ftp://proxy.local";
            Assert.True(d.IsManualProxy);
            Click(dialog, "SaveButton");
            Assert.Equal(Loc.Get("proxy_err_url"), d.Error);
            Assert.True(dialog.IsVisible);

            // Setting the proxy back to System removes the bad URL from validation, so the next
            // Save is expected to succeed and close the dialog.
            d.ProxyModeIndex = (int)ProxyMode.System;
            d.PartSizeMB = 2;   // below the 5 MB floor: saved at the bound, not refused
            d.ThemeIndex = 2;
            // The +1 skips the entry that precedes the language list in the picker.
            d.LanguageIndex = 1 + Loc.Languages.ToList().FindIndex(l => l.Code == "pt");
            d.ShowHiddenLocalFiles = true;
            Click(dialog, "SaveButton");
            Assert.False(dialog.IsVisible);
            return result.Result;
        };
        try
        {
            await vm.SettingsCommand.ExecuteAsync(null);
            // Runs the UI jobs queued by applying the settings (theme, language), so the
            // assertions below see their effect.
            Dispatcher.UIThread.RunJobs();

            // ThemeIndex 2 was chosen above and is expected to map to Dark.
            Assert.Equal(ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
            Assert.Equal("pt", Loc.Language);
            Assert.Equal(Loc.Get("drive_local"), vm.LocalDrive.Name);   // re-labelled through Loc.LanguageChanged
            // The language change and the hidden-files setting each reload the listing: wait for the last one.
            await TestEnvironment.Until(() => vm.Items.Any(x => x.Name == ".dotfile"));
            Assert.Contains(vm.Items, i => i.Name == ".dotfile");
            // A new AppServices reads the saved file: the part size of 2 comes back clamped to 5,
            // and proxy mode is System.
            var reread = new AppServices().Settings;
            Assert.Equal((5, 3, "Dark", "pt", true, ProxyMode.System),
                (reread.PartSizeMB, reread.ParallelParts, reread.Theme, reread.Language, reread.ShowHiddenLocalFiles, reread.ProxyMode));
        }
        finally
        {
            // Loc and the application theme are global, so they are reset here to keep this test's
            // choices out of later tests.
            Loc.SetLanguage(Loc.Auto);
            AppRoot.ApplyTheme("System");
            owner.Close();
        }
    }

    [AvaloniaFact]
    public async Task Activation_window_names_bad_keys_and_a_trial_with_no_licensing_site_fails()
    {
        TestEnvironment.FreshDataDir();
        // The licensing site points at a free local port, so every request to it fails and the
        // trial cannot start.
        var site = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        var file = Path.Combine(TestEnvironment.NewFolder(), "license.json");
        var manager = new LicenseManager(new LicenseClient(new HttpClient(), site), file);
        ActivationWindow? window = null;

        // The gate hands its activation window to the callback before the awaited result; its task
        // later yields false when the user quits.
        var gate = AppRoot.PassLicenseGateAsync(manager, w => window = w);

        var license = Assert.IsType<LicenseViewModel>(window!.DataContext);
        Assert.Equal((Loc.Get("license_status_missing"), true, true), (license.StatusText, license.ShowStartTrial, license.ShowPlans));
        // Text that is not a key must be reported as malformed, before any signature check.
        license.KeyText = "VYSU1.not-a-key";
        await license.ActivateCommand.ExecuteAsync(null);
        Assert.Equal((Loc.Get("license_err_malformed"), true), (license.Message, license.MessageIsError));
        // A well-formed key signed by a different key must fail with the signature error instead.
        license.KeyText = LicenseRulesTests.ForeignSignedKey();
        await license.ActivateCommand.ExecuteAsync(null);
        Assert.Equal((Loc.Get("license_err_signature"), true), (license.Message, license.MessageIsError));

        await license.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal(Loc.Get("trial_start_failed"), license.TrialError);
        // A failed trial must leave no key, no valid licence and no licence file behind.
        Assert.False(manager.HasKey || manager.Current.IsValid || File.Exists(file));
        // Plans, subscribe and recover start the OS handler on these; they stay on the configured site.
        Assert.All(new[] { manager.Client.PricingPageUrl, manager.Client.ProductPageUrl(Loc.Language), manager.Client.RecoverPageUrl(Loc.Language) },
            url => Assert.StartsWith(site + "/", url));

        Click(window, "QuitButton");
        Assert.False(await gate);

        // The status bar and the trial notices follow the licence: none without one.
        var (vm, fakes) = await TestEnvironment.OpenWindowAsync(new AppServices());
        Assert.False(vm.ShowTrialStatus);
        Assert.Equal("", vm.TrialStatusText);
        Assert.Empty(fakes.Messages);
    }

    [Theory]
    [InlineData("2025-03-08T15:00+00:00", "2025-03-08T15:00+00:00", -1, null)]            // expiring now is over
    [InlineData("2025-03-08T14:00+00:00", "2025-03-08T15:00+00:00", -1, null)]
    [InlineData("2025-03-08T23:00+00:00", "2025-03-08T15:00+00:00", 0, "Last day of trial")]
    [InlineData("2025-03-09T00:00+00:00", "2025-03-08T15:00+00:00", 0, "Last day of trial")]  // midnight belongs to the day before
    [InlineData("2025-03-10T00:00+00:00", "2025-03-08T15:00+00:00", 1, "1 day of trial left")]
    [InlineData("2025-03-10T00:00+00:00", "2025-03-08T15:00+02:00", 2, "2 days of trial left")] // counted in the caller's offset
    public void Trial_days_left_count_whole_calendar_days_before_expiry(string expires, string now, int days, string? text)
    {
        // The cases expect an expiry at or before now to give -1, and an expiry later the same day
        // or exactly at the next midnight to give 0, since a midnight expiry counts toward the
        // preceding day. The last case reads the same midnight instant in the caller's +02:00
        // offset, where it falls at 02:00 on the later day, adding one day.
        var left = TrialPeriod.DaysLeft(DateTimeOffset.Parse(expires), DateTimeOffset.Parse(now));

        Assert.Equal(days, left);
        if (text != null) Assert.Equal(text, TrialText.DaysLeft(left));
    }

    [AvaloniaFact]
    public async Task About_shows_version_system_runtime_and_data_folder_and_checks_for_updates_once_closed()
    {
        // FreshDataDir returns the data folder path, which the dialog is expected to display
        // unchanged.
        var data = TestEnvironment.FreshDataDir();
        var fakes = new FakeDialogs();
        var vm = new MainWindowViewModel(new AppServices()) { Dialogs = fakes };
        var owner = new Window();
        owner.Show();
        // About is routed to the real DialogService, so an actual AboutDialog opens over the shown
        // owner window.
        fakes.OnAbout = check => new DialogService(owner).ShowAboutAsync(check);

        // Not awaited yet: the dialog stays open while the command is pending, so its controls can
        // be inspected.
        var about = vm.AboutCommand.ExecuteAsync(null);

        var dialog = Assert.IsType<AboutDialog>(Assert.Single(owner.OwnedWindows));
        string Text(string name) => dialog.FindControl<SelectableTextBlock>(name)!.Text!;
        // The version is shown with three components (major.minor.build).
        Assert.Equal(UpdateService.Current.ToString(3), Text("VersionValue"));
        Assert.StartsWith(RuntimeInformation.OSDescription, Text("SystemValue"));
        Assert.Equal(RuntimeInformation.FrameworkDescription, Text("RuntimeValue"));
        Assert.Equal(data, Text("DataDirValue"));   // what the open-folder button hands to the OS
        Assert.Empty(fakes.Messages);
        // Clicking the update button closes the dialog; the check then runs and, with no feed set
        // up in the fresh data folder, posts exactly one "not configured" message.
        Click(dialog, "CheckUpdatesButton");
        await about;
        Assert.False(dialog.IsVisible);
        Assert.Equal(Loc.Get("update_not_configured"), Assert.Single(fakes.Messages));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Manual_update_check_needs_an_https_feed_and_reports_one_that_does_not_answer()
    {
        TestEnvironment.FreshDataDir();
        var services = new AppServices();
        var fakes = new FakeDialogs();
        var vm = new MainWindowViewModel(services) { Dialogs = fakes };

        // A plain http feed is not accepted, which the test expects to report as "update not
        // configured".
        services.Settings.UpdateFeedUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/feed.json";
        await vm.CheckForUpdatesAsync(manual: true);
        // An https feed on a port with no server reports update_failed instead; a failed check
        // must not record a skipped version.
        services.Settings.UpdateFeedUrl = $"https://127.0.0.1:{TestEnvironment.FreePort()}/feed.json";
        await vm.CheckForUpdatesAsync(manual: true);

        Assert.Equal(Loc.Get("update_not_configured"), fakes.Messages[0]);
        Assert.StartsWith(Loc.F("update_failed", ""), fakes.Messages[1]);
        Assert.Null(services.Settings.SkippedVersion);
    }

    /// <summary>
    /// An in-process handler that answers every request through the given function and asserts that
    /// each one targets the loopback host, so no request leaves the machine.
    /// </summary>
    private sealed class Feed(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Assert.Equal("127.0.0.1", request.RequestUri!.Host);
            return Task.FromResult(answer(request));
        }
    }

    [Fact]
    public async Task Newer_manifest_offers_the_platform_asset_whose_download_must_match_its_sha256()
    {
        var build = Encoding.UTF8.GetBytes("new build");
        // Takes the first asset kind PlatformKinds lists for these flags, so the manifest offers
        // an asset this checker accepts.
        var kind = UpdateChecker.PlatformKinds(false, false)[0];
        // The $$ raw string keeps single braces as JSON text and interpolates only inside {{ }},
        // filling in the asset kind, size and digest.
        string Manifest(string sha) => $$"""
            {"version":"v99.1","notes_url":"https://127.0.0.1/notes",
             "assets":{"{{kind}}":{"url":"https://127.0.0.1/app.bin","size":{{build.Length}},"sha256":"{{sha}}","file_name":"app.bin"} } }
            """;
        // A lowercase hex SHA-256 of the served bytes, as the manifest is expected to carry it.
        var sha = Convert.ToHexString(SHA256.HashData(build)).ToLowerInvariant();
        var manifest = Manifest(sha);
        // /feed.json returns the current manifest text and any other path returns the build bytes.
        // The closure reads the manifest variable at each request, so reassigning it below changes
        // what the feed serves.
        var checker = new UpdateChecker(new HttpClient(new Feed(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = r.RequestUri!.AbsolutePath == "/feed.json" ? new StringContent(manifest) : new ByteArrayContent(build),
        })));
        var feed = new Uri("https://127.0.0.1/feed.json");

        // A current version of 1.0.0 is older than v99.1, so an update is offered; the leading "v"
        // in the manifest is expected to parse.
        var info = await checker.CheckAsync(feed, new Version(1, 0, 0), [kind], default);
        Assert.Null(await checker.CheckAsync(feed, new Version(99, 1), [kind], default));   // same version: nothing to offer

        Assert.Equal((new Version(99, 1), kind, "app.bin"), (info!.Version, info.AssetKind, info.Asset!.FileName));
        var dir = TestEnvironment.NewFolder();
        var good = Path.Combine(dir, "good.bin");
        double last = 0;
        // SyncProgress reports on the calling thread, unlike Progress<T>, so the last value is
        // already set when DownloadAsync returns; 100 means complete.
        await checker.DownloadAsync(info.Asset, good, new SyncProgress(p => last = p), default);
        Assert.Equal(build, File.ReadAllBytes(good));
        Assert.Equal(100, last);

        // Swaps in a digest that does not match the served bytes, so the download must be refused.
        manifest = Manifest(new string('0', 64));
        var tampered = (await checker.CheckAsync(feed, new Version(1, 0, 0), [kind], default))!.Asset!;
        var bad = Path.Combine(dir, "bad.bin");
        await Assert.ThrowsAsync<InvalidDataException>(() => checker.DownloadAsync(tampered, bad, null, default));
        // Only the good download remains; the refused one leaves neither its target file nor a
        // partial file in the folder.
        Assert.Equal(new[] { good }, Directory.GetFiles(dir));   // neither the file nor its partial stays
    }

    /// <summary>
    /// Passes each report straight to the delegate, with no synchronization context involved.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
