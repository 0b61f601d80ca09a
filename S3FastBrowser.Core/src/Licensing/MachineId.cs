using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using S3FastBrowser.Core.Config;

namespace S3FastBrowser.Core.Licensing;

/// <summary>
/// Stable, machine-specific identifier. Hashed with a salt before it leaves the
/// key generator, so the raw value never appears in a license.
///
/// The trial period is bound to this id; a license is bound to it too. Two
/// machines must therefore never resolve to the same raw id - in particular a
/// virtual machine must not echo its host's.
/// </summary>
public static partial class MachineId
{
    /// <summary>Salt shared by the app and the key generator. Changing it invalidates every license.</summary>
    public const string Salt = "zaldero-trial:";

    /// <summary>
    /// Bounds both the wait for the child process to exit and the wait for its output, so a hung
    /// ioreg cannot stall startup for long.
    /// </summary>
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Hex SHA256 of the salted value; may be embedded in a signed license.</summary>
    public static string Hash(string rawId)
    {
        // The salt is prefixed, not appended, so an id only matches when it was hashed with the
        // same salt; any change to Salt yields different hashes for every machine.
        var bytes = Encoding.UTF8.GetBytes(Salt + rawId);
        // Lowercase hex of a 32-byte digest, always 64 characters, so the value compares equal to
        // what the key generator embeds.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// English: Returns the hashed id, using the FILE fallback when the OS value
    /// cannot be read - two machines always yield distinct ids, never an empty one.
    /// Português: Retorna o id com hash, usando o FALLBACK em arquivo quando o valor
    /// do SO não pode ser lido - duas máquinas sempre geram ids distintos, nunca
    /// vazio.
    /// </summary>
    public static string Get(Func<string>? readRawId = null, string? fallbackFile = null)
    {
        string? raw;
        // Any exception from the reader, including one thrown by an injected delegate, is treated
        // as an unreadable id rather than failing the launch.
        try { raw = (readRawId ?? ReadOsMachineId)()?.Trim(); }
        catch { raw = null; }

        // An empty or whitespace-only OS value counts as missing, so no two machines can both hash
        // the same empty string.
        return Hash(string.IsNullOrEmpty(raw) ? FallbackId(fallbackFile ?? AppPaths.MachineIdFile) : raw);
    }

    /// <summary>
    /// The operating system's own machine id, or <c>null</c> when it cannot be read.
    /// English: per-OS source - Windows MachineGuid, macOS IOPlatformUUID, Linux machine-id.
    /// Português: fonte por SO - Windows MachineGuid, macOS IOPlatformUUID, Linux machine-id.
    /// </summary>
    public static string? ReadOsMachineId()
    {
        // Each OS returns as soon as it matches; only Linux and other Unix systems fall through to
        // the machine-id files.
        if (OperatingSystem.IsWindows()) return ReadWindowsMachineGuid();
        if (OperatingSystem.IsMacOS()) return ParseIoPlatformUuid(Run("ioreg", "-rd1 -c IOPlatformExpertDevice"));
        // The dbus copy is read only when /etc/machine-id is absent, empty or unreadable.
        return ReadFirstLine("/etc/machine-id") ?? ReadFirstLine("/var/lib/dbus/machine-id");
    }

    /// <summary>
    /// Captures the quoted value after "IOPlatformUUID" =, allowing any whitespace around the
    /// equals sign.
    /// </summary>
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex IoPlatformUuid();

    internal static string? ParseIoPlatformUuid(string? ioregOutput)
    {
        // A null result from Run (timeout, start failure) and empty output both end here as null.
        if (string.IsNullOrEmpty(ioregOutput)) return null;
        var match = IoPlatformUuid().Match(ioregOutput);
        return match.Success ? match.Groups[1].Value : null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        // Repeats the platform check so the analyzer accepts the registry calls inside this
        // method.
        if (!OperatingSystem.IsWindows()) return null;
        // Opens the 64-bit view explicitly so a 32-bit process reads the same MachineGuid as a
        // 64-bit one rather than a redirected key.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return crypto?.GetValue("MachineGuid") as string;
    }

    private static string? ReadFirstLine(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // Reads the whole file and trims it; a file holding only whitespace counts as missing.
            var content = File.ReadAllText(file).Trim();
            return content.Length == 0 ? null : content;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static string? Run(string fileName, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process is null) return null;
            // Output is drained asynchronously before waiting, so a child that fills the pipe
            // buffer cannot block its own exit.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(ProcessTimeout) || !output.Wait(ProcessTimeout))
            {
                // Kill can throw when the process exits between the timeout and the call; that
                // case still returns null.
                try { process.Kill(); } catch { /* already dead */ }
                return null;
            }
            return output.Result;
        }
        catch { return null; }
    }

    /// <summary>
    /// The id created on first run, used only when the OS gives none. A GUID file is
    /// still a per-machine value: two computers always get different ids, never an
    /// identical empty one.
    /// </summary>
    private static string FallbackId(string file)
    {
        try
        {
            // A file that is unreadable or not a GUID is overwritten with a fresh one below.
            if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var existing))
                return existing.ToString("D");
        }
        catch { /* fall through and recreate */ }

        // Format "D" matches the form returned for an existing file, so the hash is the same
        // whether the GUID was just created or read back.
        var raw = Guid.NewGuid().ToString("D");
        try { File.WriteAllText(file, raw); }
        catch { /* not persistable: this launch gets its own GUID, the next gets another */ }
        return raw;
    }
}
