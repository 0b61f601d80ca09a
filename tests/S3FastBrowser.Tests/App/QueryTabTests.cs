using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DuckDB.NET.Data;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.App.Views;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Query;
using S3FastBrowser.Tests.Cloud;

namespace S3FastBrowser.Tests.App;

/// <summary>The copilot's LLM stand-in (stubs/copilot_llm.py) on a free 127.0.0.1 port, for the tests of one class.</summary>
public sealed class CopilotStandIn : IDisposable
{
    private readonly Process _process;
    public int Port { get; } = TestEnvironment.FreePort();

    public CopilotStandIn()
    {
        // The repo holding the tests' output, or (for a build outside the tree) the one holding this file.
        var root = new[] { AppContext.BaseDirectory, SourceFile() }.Select(RepoAbove).First(r => r != null)!;
        // Needs python3 on the PATH; the script path is relative, so the working directory must be
        // the repo root.
        _process = Process.Start(new ProcessStartInfo("python3", $"stubs/copilot_llm.py {Port}") { WorkingDirectory = root })!;
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            // A successful connect proves the stub is listening; the probe is closed straight
            // away.
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited) { }
            catch (SocketException) { Dispose(); throw; }
        }
    }

    /// <summary>
    /// CallerFilePath fills in this file's path at compile time.
    /// </summary>
    private static string SourceFile([CallerFilePath] string path = "") => path;

    /// <summary>
    /// Walks up one folder at a time and returns null after the root.
    /// </summary>
    private static string? RepoAbove(string path)
    {
        for (var dir = Path.GetDirectoryName(path); dir != null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, "stubs", "copilot_llm.py"))) return dir;
        return null;
    }

    public void Dispose() { _process.Kill(); _process.WaitForExit(); _process.Dispose(); }
}

public class QueryTabTests(CopilotStandIn llm) : IClassFixture<CopilotStandIn>
{
    /// <summary>
    /// Lisbon appears twice, so grouping by city gives 10 + 7 = 17 for it and 5 for Porto.
    /// </summary>
    private const string Csv = "city,amount\nLisbon,10\nPorto,5\nLisbon,7\n";

    /// <summary>The main window over fresh services, showing a new local folder holding <paramref name="files"/>.</summary>
    private static async Task<(MainWindowViewModel Vm, FakeDialogs Dialogs, AppServices Services, string Dir)> WindowAsync(params (string Name, string Text)[] files)
    {
        TestEnvironment.FreshDataDir();
        var services = new AppServices();
        var (vm, dialogs) = await TestEnvironment.OpenWindowAsync(services);
        var dir = TestEnvironment.NewFolder();
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(dir, name), text);
        await vm.NavigateAsync(vm.LocalDrive, LocalStorageProvider.FromPhysical(dir, true));
        return (vm, dialogs, services, dir);
    }

    private static async Task<QueryTabViewModel> QueryAsync(MainWindowViewModel vm, string name)
    {
        vm.SelectedItem = vm.Items.Single(i => i.Name == name);
        await vm.QueryCommand.ExecuteAsync(null);
        return vm.ActiveQuery!;
    }

    /// <summary>
    /// Forward slashes keep the path identical to the one in the generated SQL, so exact string
    /// comparisons also hold on Windows.
    /// </summary>
    private static string Url(string dir, string name) => Path.Combine(dir, name).Replace('\\', '/');

    private void UseStandIn(AppServices services, int? port = null) => services.Settings.Copilot = new CopilotSettings
    {
        Provider = CopilotProvider.OpenAI, BaseUrl = $"http://127.0.0.1:{port ?? llm.Port}/v1", ApiKey = "any",
    };

    [AvaloniaFact]
    public async Task Csv_parquet_and_json_files_open_in_tabs_whose_default_select_shows_rows_and_the_tabs_close()
    {
        var (vm, _, _, dir) = await WindowAsync(("sales.csv", Csv), ("people.json", "[{\"name\":\"Ana\",\"age\":30},{\"name\":\"Rui\",\"age\":41}]"));
        // The parquet file is written by DuckDB itself. range(5) gives ids 0..4 and twice 0..8, so
        // row 4 reads ["4", "8"].
        using (var duck = new DuckDBConnection("DataSource=:memory:"))
        {
            duck.Open();
            using var copy = duck.CreateCommand();
            copy.CommandText = $"COPY (SELECT range AS id, range * 2 AS twice FROM range(5)) TO '{Url(dir, "numbers.parquet")}' (FORMAT parquet)";
            copy.ExecuteNonQuery();
        }
        // The parquet file appeared after the listing was loaded; refreshing brings it into Items.
        await vm.RefreshCommand.ExecuteAsync(null);

        var csv = await QueryAsync(vm, "sales.csv");
        await vm.OpenItemAsync(vm.Items.Single(i => i.Name == "numbers.parquet"));   // the double-click path
        var parquet = vm.ActiveQuery!;
        var json = await QueryAsync(vm, "people.json");

        Assert.Equal(3, vm.QueryTabs.Count);
        Assert.Same(json, vm.ActiveQuery);
        Assert.Contains("read_parquet(", parquet.Sql);
        Assert.All(vm.QueryTabs, t => Assert.Null(t.ErrorText));
        Assert.Equal(["city", "amount"], csv.Columns.Select(c => c.Name));
        Assert.Equal(3, csv.Rows.Count);
        Assert.Equal(["id", "twice"], parquet.Columns.Select(c => c.Name));
        Assert.Equal(["4", "8"], parquet.Rows[4]);
        Assert.Equal(["Rui", "41"], json.Rows[1]);

        vm.CloseCommand.Execute(null);                     // Ctrl+W closes the tab in front
        // Closing the front tab brings forward the tab opened before it.
        Assert.Same(parquet, vm.ActiveQuery);
        vm.CloseQueryTabCommand.Execute(csv);
        vm.CloseQueryTabCommand.Execute(parquet);
        Assert.Empty(vm.QueryTabs);
        Assert.True(vm.IsExplorerActive);
    }

    [AvaloniaFact]
    public async Task An_edited_group_by_runs_formats_and_exports_to_csv()
    {
        var (vm, dialogs, _, dir) = await WindowAsync(("sales.csv", Csv));
        var tab = await QueryAsync(vm, "sales.csv");

        tab.Sql = $"select city, sum(amount) as total from read_csv('{Url(dir, "sales.csv")}') group by city order by city";
        await tab.RunCommand.ExecuteAsync(null);
        Assert.Null(tab.ErrorText);
        Assert.Equal([["Lisbon", "17"], ["Porto", "5"]], tab.Rows);

        tab.FormatCommand.Execute(null);
        // Format puts each clause on its own line and upper-cases the clause keywords, while the
        // "as" inside the select list stays as typed.
        Assert.Equal(["SELECT city, sum(amount) as total", $"FROM read_csv('{Url(dir, "sales.csv")}')", "GROUP BY city", "ORDER BY city"], tab.Sql.Split('\n'));

        var target = Path.Combine(dir, "out.csv");
        dialogs.Answers.Enqueue(target);
        await tab.ExportCommand.ExecuteAsync(null);
        Assert.Equal(["city,total", "Lisbon,17", "Porto,5"], File.ReadAllLines(target));
        // 2 is the number of data rows exported; the header line is not counted.
        Assert.Equal(Loc.F("query_exported", 2, target), tab.StatusText);
    }

    [AvaloniaFact]
    public async Task Stop_cancels_a_long_query()
    {
        var (vm, _, _, _) = await WindowAsync(("sales.csv", Csv));
        var tab = await QueryAsync(vm, "sales.csv");

        // A cross join of 10^12 rows cannot finish within the 300 ms wait, so the query is still
        // running when Stop is pressed.
        tab.Sql = "SELECT sum(a.range * b.range) FROM range(1000000) a, range(1000000) b";
        var run = tab.RunCommand.ExecuteAsync(null);
        await Task.Delay(300);
        Assert.True(tab.IsRunning);
        tab.StopCommand.Execute(null);
        await run.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.False(tab.IsRunning);
        // A cancelled query reports a status, not an error.
        Assert.Null(tab.ErrorText);
        Assert.Equal(Loc.Get("query_cancelled"), tab.StatusText);
    }

    [AvaloniaFact]
    public async Task A_wrong_statement_shows_its_error_and_fix_is_offered_once_a_copilot_answer_fails()
    {
        var (vm, dialogs, services, dir) = await WindowAsync(("sales.csv", Csv));
        UseStandIn(services);
        var tab = await QueryAsync(vm, "sales.csv");

        tab.Sql = "SELEC 1";
        await tab.RunCommand.ExecuteAsync(null);
        Assert.Contains("syntax error", tab.ErrorText);
        Assert.False(tab.CanFixWithCopilot);               // the user's own statement: no Fix

        dialogs.Answers.Enqueue(true);                     // the disclosure
        tab.CopilotQuestion = $"SELECT nope FROM read_csv('{Url(dir, "sales.csv")}')";
        await tab.GenerateSqlCommand.ExecuteAsync(null);
        Assert.Contains("nope", tab.ErrorText);
        Assert.True(tab.CanFixWithCopilot);

        await tab.FixWithCopilotCommand.ExecuteAsync(null);
        Assert.Null(tab.ErrorText);
        Assert.StartsWith("SELECT \"city\", \"amount\" FROM read_csv(", tab.Sql);
        Assert.Equal(3, tab.Rows.Count);
        Assert.False(tab.CanFixWithCopilot);
    }

    [AvaloniaFact]
    public async Task The_copilot_asks_its_disclosure_once_runs_read_only_answers_holds_back_writes_and_restores()
    {
        var (vm, dialogs, services, dir) = await WindowAsync(("sales.csv", Csv));
        UseStandIn(services);
        var tab = await QueryAsync(vm, "sales.csv");

        dialogs.Answers.Enqueue(true);
        tab.CopilotQuestion = "What did each city sell?";
        await tab.GenerateSqlCommand.ExecuteAsync(null);
        Assert.Null(tab.CopilotError);
        // A read-only answer is run at once, so its rows replace the tab's results.
        Assert.Equal($"SELECT \"city\", \"amount\" FROM read_csv('{Url(dir, "sales.csv")}') LIMIT 100", tab.Sql);
        Assert.NotEmpty(tab.CopilotExplanation!);
        Assert.Equal(3, tab.Rows.Count);
        // Accepting stores the disclosure's signature, which is what lets the next question skip
        // the dialog.
        Assert.Equal(services.Settings.Copilot.DisclosureSignature, services.Settings.Copilot.AcceptedDisclosure);

        tab.CopilotQuestion = "CREATE TABLE copy AS SELECT 1";   // no answer queued: a second disclosure would refuse
        await tab.GenerateSqlCommand.ExecuteAsync(null);
        Assert.Equal("CREATE TABLE copy AS SELECT 1", tab.Sql);
        Assert.Equal(Loc.Get("copilot_review"), tab.CopilotWarning);
        Assert.Equal(3, tab.Rows.Count);                   // not run

        tab.RestorePreviousSqlCommand.Execute(null);
        Assert.StartsWith("SELECT \"city\"", tab.Sql);
        Assert.Null(tab.CopilotWarning);
        Assert.False(tab.CanRestorePreviousSql);
    }

    [AvaloniaFact]
    public async Task Settings_copilot_test_succeeds_against_the_stand_in_and_fails_on_a_closed_port()
    {
        TestEnvironment.FreshDataDir();
        var services = new AppServices();
        using var license = new LicenseViewModel(services.License);
        foreach (var (port, ok) in new[] { (llm.Port, true), (TestEnvironment.FreePort(), false) })
        {
            UseStandIn(services, port);
            // A fresh dialog model each pass, so the second result cannot be left over from the
            // first.
            var settings = new SettingsDialogViewModel(services.Settings, license);
            await settings.TestCopilotCommand.ExecuteAsync(null);
            Assert.Equal(!ok, settings.CopilotTestFailed);
            Assert.Equal(Loc.Get(ok ? "copilot_test_ok" : "copilot_err_connection"), settings.CopilotTestResult);
        }
    }

    [AvaloniaFact]
    public async Task A_file_on_s3_opens_its_tab_and_shows_that_httpfs_cannot_load()
    {
        var (vm, dialogs, services, dir) = await WindowAsync(("sales.csv", Csv));
        var (provider, bucket) = await CloudHosts.CreateAsync("s3");
        await CloudHosts.CopyAsync(services.Transfers, [CloudHosts.Source(CloudHosts.Local, await CloudHosts.LocalItem(Path.Combine(dir, "sales.csv")))], provider, bucket);
        dialogs.Answers.Enqueue(CloudHosts.S3Profile());
        await vm.NewConnectionCommand.ExecuteAsync(null);
        // The connection just added is the last drive.
        await vm.NavigateAsync(vm.Drives.Last(), bucket);

        var tab = await QueryAsync(vm, "sales.csv");
        Assert.Contains($"read_csv('s3://{bucket.Container}/sales.csv')", tab.Sql);
        // The tab still opens with its generated SQL even though the query fails; the error names
        // the extension that could not load.
        Assert.Contains("httpfs", tab.ErrorText);
        Assert.Equal(Loc.Get("query_failed"), tab.StatusText);
    }

    [AvaloniaFact]
    public async Task The_view_builds_the_result_grid_columns_from_the_tab_columns()
    {
        var (vm, _, _, _) = await WindowAsync(("sales.csv", Csv));
        var tab = await QueryAsync(vm, "sales.csv");
        // Built directly over the tab, outside the main window, so only the view's own column
        // generation is exercised.
        var view = new QueryTabView { DataContext = tab };
        var window = new Window { Content = view };
        window.Show();

        var grid = view.FindControl<DataGrid>("ResultGrid")!;
        Assert.Equal(["city", "amount"], grid.Columns.Select(c => (string)c.Header!));
        grid.UpdateLayout();
        Assert.Contains("Porto", grid.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        tab.Sql = "SELECT 1 AS one";
        await tab.RunCommand.ExecuteAsync(null);
        // Running new SQL rebuilds the columns instead of keeping the old ones.
        Assert.Equal(["one"], grid.Columns.Select(c => (string)c.Header!));
        window.Close();
    }
}

public class SqlReadOnlyTests
{
    [Theory]
    [InlineData("SELECT * FROM read_csv('a.csv') LIMIT 5;", true)]
    [InlineData("with t as (select 1) from t", true)]
    [InlineData("EXPLAIN ANALYZE SELECT 1", true)]
    [InlineData("SELECT 'DROP TABLE x' -- delete\n", true)]
    [InlineData("INSERT INTO t VALUES (1)", false)]
    [InlineData("CREATE TABLE t AS SELECT 1", false)]
    [InlineData("SELECT 1; DROP TABLE t", false)]
    [InlineData("COPY (SELECT 1) TO 'x.csv'", false)]
    [InlineData("SELECT nextval('s')", false)]
    [InlineData("SELECT * INTO t FROM x", false)]
    [InlineData("SELECT 'open", false)]
    public void A_statement_is_read_only_only_when_nothing_in_it_writes(string sql, bool readOnly)
        => Assert.Equal(readOnly, SqlReadOnly.IsReadOnlyStatement(sql));

    [Theory]
    [InlineData("SELECT * FROM read_csv('/d/a.csv', header = true)", true)]
    [InlineData("SELECT * FROM '/d/a.csv' a JOIN read_csv(['/d/a.csv']) b USING (id)", true)]
    [InlineData("WITH t AS (FROM read_csv('/d/a.csv')) SELECT extract(year FROM d) FROM t, range(3)", true)]
    [InlineData("SELECT * FROM read_csv('/d/b.csv')", false)]
    [InlineData("SELECT * FROM read_csv('/d/a.csv'), other", false)]
    [InlineData("SELECT * FROM main.t", false)]
    [InlineData("SELECT * FROM query('SELECT 1')", false)]
    [InlineData("SELECT * FROM read_csv('/d/' || 'a.csv')", false)]
    public void A_statement_reads_only_the_file_when_every_table_it_names_is_that_file(string sql, bool onlyFile)
        => Assert.Equal(onlyFile, SqlReadOnly.ReadsOnlyFile(sql, "/d/a.csv"));
}
