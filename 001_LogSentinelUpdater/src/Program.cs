/*
 * Runs an over-the-air update of the agent service. It parses the command line, requires an API
 * key from the environment, optionally checks the installer's SHA-256, then stops the service,
 * runs the installer silently and reads back the installed version. Each outcome restarts the
 * service and posts a success or failure status to a server. On success it also purges cached
 * installers up to the installed version. Exit codes are 0 success, 1 unhandled exception, 2 bad
 * arguments, 3 missing key, 4 version mismatch, 5 hash mismatch, otherwise the installer's own
 * exit code.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using LogSentinelAgent.Common;

namespace LogSentinelUpdater;

internal static class Program
{
    private const string ServiceName = "LogSentinelAgent";
    /// <summary>
    /// Every Log call appends here, including messages from the status client and the cache
    /// cleaner, which receive Log as a callback.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LogSentinel",
        "ota-updater.log");

    public static async Task<int> Main(string[] args)
    {
        try
        {
            return await RunAsync(args).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log($"FATAL: {ex.Message}");
            // Exceptions thrown after StopSafe (installer missing, start failure, timeout) land
            // here, so the service is started again rather than left stopped; this also runs when
            // the failure came before the stop.
            ServiceControllerHelper.StartSafe(ServiceName, null);
            return 1;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        // Returns null when --install, --install-dir or --machine-guid is missing or blank.
        var opts = OtaJobOptions.Parse(args);
        if (opts is null)
        {
            PrintUsage();
            return 2;
        }

        Log($"Started: install={opts.InstallerPath} target={opts.InstallDir} to={opts.ToVersion}");

        var apiKey = Environment.GetEnvironmentVariable("LOG_SENTINEL_OTA_API_KEY");
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Log("LOG_SENTINEL_OTA_API_KEY is not set.");
            // No key is available at this point, so the status is posted with an empty key.
            await PostStatusSafeAsync(opts, "", "failed", "LOG_SENTINEL_OTA_API_KEY is not set.").ConfigureAwait(false);
            return 3;
        }

        // The check runs only when a hash was supplied. The comparison ignores case and
        // surrounding spaces, since Convert.ToHexString yields uppercase hex while the argument
        // may be lowercase.
        if (!string.IsNullOrWhiteSpace(opts.Sha256))
        {
            var actual = ComputeSha256Hex(opts.InstallerPath);
            if (!string.Equals(actual, opts.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                var msg = $"SHA256 mismatch. expected: {opts.Sha256.Trim()}, actual: {actual}";
                Log(msg);
                await PostStatusSafeAsync(opts, apiKey, "failed", msg).ConfigureAwait(false);
                return 5;
            }

            Log($"SHA256 verified: {opts.Sha256.Trim()}");
        }
        else
        {
            Log("WARN: --sha256 not provided, skipping installer integrity check.");
        }

        // The service is stopped so the installer can replace its files; every later path starts
        // it again.
        ServiceControllerHelper.StopSafe(ServiceName, null);

        var installerExit = RunInstallerSilent(opts.InstallerPath, opts.InstallDir);
        // Read before the exit code is examined, so a nonzero exit can still count as success when
        // the expected version is present.
        var installedVersion = AgentVersionReader.TryReadVersionFromDirectory(opts.InstallDir);
        if (installerExit != 0)
        {
            // Prefix match with ordinal comparison: ToVersion "2.3" accepts installed "2.3.1", and
            // also "2.30".
            if (!string.IsNullOrEmpty(opts.ToVersion) &&
                !string.IsNullOrEmpty(installedVersion) &&
                installedVersion.StartsWith(opts.ToVersion, StringComparison.Ordinal))
            {
                Log($"Installer exit code {installerExit}, but version matches: {installedVersion}. Treating as success.");
                ServiceControllerHelper.StartSafe(ServiceName, null);
                await PostStatusSafeAsync(opts, apiKey, "success", null).ConfigureAwait(false);
                // installedVersion is non-empty here because of the condition above, so the
                // fallback is never taken on this path.
                TryPurgeInstallerCache(opts, installedVersion ?? opts.ToVersion);
                Log($"OTA success (recovered from installer exit code {installerExit}). Agent version: {installedVersion}");
                return 0;
            }

            var msg = $"Installer exit code {installerExit}, version: {installedVersion ?? "unknown"}";
            Log(msg);
            await PostStatusSafeAsync(opts, apiKey, "failed", msg).ConfigureAwait(false);
            ServiceControllerHelper.StartSafe(ServiceName, null);
            return installerExit;
        }

        // When either ToVersion or installedVersion is empty, this check is skipped and the run
        // counts as success.
        if (!string.IsNullOrEmpty(opts.ToVersion) &&
            !string.IsNullOrEmpty(installedVersion) &&
            !installedVersion.StartsWith(opts.ToVersion, StringComparison.Ordinal))
        {
            var msg = $"Version after install: {installedVersion}, expected {opts.ToVersion}";
            Log(msg);
            await PostStatusSafeAsync(opts, apiKey, "failed", msg).ConfigureAwait(false);
            ServiceControllerHelper.StartSafe(ServiceName, null);
            return 4;
        }

        ServiceControllerHelper.StartSafe(ServiceName, null);
        await PostStatusSafeAsync(opts, apiKey, "success", null).ConfigureAwait(false);
        // If both versions are null or blank, the purge returns without doing anything.
        TryPurgeInstallerCache(opts, installedVersion ?? opts.ToVersion);
        Log($"OTA success. Agent version: {installedVersion ?? "unknown"}");
        return 0;
    }

    /// <summary>
    /// Throws on a missing installer, a failed start or a timeout; Main catches these and restarts
    /// the service.
    /// </summary>
    private static int RunInstallerSilent(string installerPath, string installDir)
    {
        if (!File.Exists(installerPath))
            throw new FileNotFoundException("Installer not found.", installerPath);

        Log($"Running installer silent: {installerPath} TARGETDIR={installDir}");
        var psi = new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/SILENT", "/UPDATE", $"/TARGETDIR={installDir}" }
        };

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start installer.");
        // Kill(true) also ends child processes the installer spawned before the timeout is
        // reported.
        if (!proc.WaitForExit(TimeSpan.FromMinutes(20)))
        {
            try { proc.Kill(true); } catch { /* ignore */ }
            throw new TimeoutException("Installer did not finish within 20 minutes.");
        }

        Log($"Installer exit code: {proc.ExitCode}");
        return proc.ExitCode;
    }

    /// <summary>
    /// Reads the whole file into memory and returns uppercase hex, for example 64 characters for
    /// the 32-byte digest.
    /// </summary>
    private static string ComputeSha256Hex(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    private static async Task PostStatusSafeAsync(
        OtaJobOptions opts,
        string apiKey,
        string status,
        string? error)
    {
        // The base URL comes from the config directory; when none is found an empty string is
        // passed on.
        var baseUrl = AppsettingsReader.ReadBaseUrl(opts.ConfigDir) ?? "";
        await OtaStatusClient.PostSafeAsync(
                baseUrl,
                apiKey,
                opts.MachineGuid,
                opts.HostGroup,
                status,
                opts.FromVersion,
                opts.ToVersion,
                error,
                Log)
            .ConfigureAwait(false);
    }

    private sealed class OtaJobOptions
    {
        public string InstallerPath { get; init; } = "";
        public string Sha256 { get; init; } = "";
        public string InstallDir { get; init; } = "";
        public string MachineGuid { get; init; } = "";
        public string HostGroup { get; init; } = "";
        public string? FromVersion { get; init; }
        public string? ToVersion { get; init; }
        public string ConfigDir { get; init; } = "";

        /// <summary>
        /// Flags match case-insensitively, unknown arguments are skipped, and a repeated flag keeps
        /// its last value. A flag given last with no value yields null.
        /// </summary>
        public static OtaJobOptions? Parse(string[] args)
        {
            string? installer = null;
            string? sha = null;
            string? installDir = null;
            string? machineGuid = null;
            string hostGroup = "";
            string? fromVer = null;
            string? toVer = null;
            string? configDir = null;

            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--install":
                        installer = Next(args, ref i);
                        break;
                    case "--sha256":
                        sha = Next(args, ref i);
                        break;
                    case "--install-dir":
                        installDir = Next(args, ref i);
                        break;
                    case "--machine-guid":
                        machineGuid = Next(args, ref i);
                        break;
                    case "--host-group":
                        // Host group is optional and ends up as an empty string rather than null.
                        hostGroup = Next(args, ref i) ?? "";
                        break;
                    case "--from-version":
                        fromVer = Next(args, ref i);
                        break;
                    case "--to-version":
                        toVer = Next(args, ref i);
                        break;
                    case "--config-dir":
                        configDir = Next(args, ref i);
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(installer) || string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(machineGuid))
                return null;

            // The install directory is trimmed of spaces and trailing backslashes, so "
            // C:\LogSentinel\ " becomes "C:\LogSentinel"; ConfigDir falls back to that same value.
            return new OtaJobOptions
            {
                InstallerPath = installer,
                Sha256 = sha ?? "",
                InstallDir = installDir.Trim().TrimEnd('\\'),
                MachineGuid = machineGuid,
                HostGroup = hostGroup ?? "",
                FromVersion = fromVer,
                ToVersion = toVer,
                ConfigDir = configDir ?? installDir.Trim().TrimEnd('\\')
            };
        }

        /// <summary>
        /// Advances i past the consumed value so the loop does not read it as a flag; a value that
        /// looks like a flag is still taken as the value.
        /// </summary>
        private static string? Next(string[] a, ref int i) =>
            i + 1 < a.Length ? a[++i] : null;
    }

    /// <summary>
    /// Removes cached installers up to and including throughVersion. Any exception is only logged,
    /// so cleanup problems never change the update's result or exit code.
    /// </summary>
    private static void TryPurgeInstallerCache(OtaJobOptions opts, string? throughVersion)
    {
        if (string.IsNullOrWhiteSpace(throughVersion))
            return;
        try
        {
            var cacheDir = OtaInstallerCacheCleaner.DefaultCacheDirectory();
            var removed = OtaInstallerCacheCleaner.PurgeThroughVersion(
                cacheDir,
                throughVersion,
                inclusive: true,
                msg => Log($"OTA cache: {msg}"));
            // A summary line is written only when at least one file was removed.
            if (removed > 0)
                Log($"OTA cache: удалено {removed} файл(ов).");
        }
        catch (Exception ex)
        {
            Log($"OTA cache cleanup skipped: {ex.Message}");
        }
    }

    private static void Log(string message)
    {
        // Timestamps use local time with second precision.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        Console.WriteLine(line);
        try
        {
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Console output always happens; file errors (permissions, locks) are swallowed so
            // logging can never abort an update.
            File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Prints only the main flags; --host-group, --from-version and --config-dir are accepted as
    /// well.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine(
            "LogSentinelUpdater --install path.exe --sha256 hex --install-dir C:\\LogSentinel --machine-guid … --to-version …");
    }
}
