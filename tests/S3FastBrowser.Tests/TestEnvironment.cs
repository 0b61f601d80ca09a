using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S3FastBrowser.Tests;

/// <summary>Keeps every test's settings, connections and licence files in a temporary folder.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("S3FB_DATA_DIR")))
            Environment.SetEnvironmentVariable("S3FB_DATA_DIR", Path.Combine(Path.GetTempPath(), "s3fb-tests-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>Points the program's data folder (settings, connections, licence, queue) at a new empty folder.</summary>
    public static string FreshDataDir()
    {
        var dir = NewFolder();
        Environment.SetEnvironmentVariable("S3FB_DATA_DIR", dir);
        return dir;
    }

    /// <summary>A new empty folder under the temp directory.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "s3fb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
