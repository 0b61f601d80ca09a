namespace S3FastBrowser.Core.Config;

/// <summary>
/// Where the application keeps its files: the user's local application data folder
/// "S3FastBrowser", or the folder named by the environment variable S3FB_DATA_DIR (tests and tries
/// use a temporary one so the real profile is never touched). Directories are created on access.
/// </summary>
public static class AppPaths
{
    private const string DataDirectoryVariable = "S3FB_DATA_DIR";

    public static string DataDirectory
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable(DataDirectoryVariable);
            var dir = string.IsNullOrWhiteSpace(custom)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), "S3FastBrowser")
                : Path.GetFullPath(custom.Trim());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Staging area for downloads opened, dragged out or installed.</summary>
    public static string TempDirectory
    {
        get
        {
            var dir = Path.Combine(DataDirectory, "temp");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string LicenseFile => Path.Combine(DataDirectory, "license.json");

    public static string MachineIdFile => Path.Combine(DataDirectory, "machine-id");

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    public static string ConnectionsFile => Path.Combine(DataDirectory, "connections.json");
}
