namespace LogSentinelAgent.Common;

/// <summary>
/// Cached OTA installers are named installer-&lt;version with _ for .&gt;.exe, e.g. installer-1_6_0.exe.
/// </summary>
public static class OtaInstallerCacheCleaner
{
    private const string Prefix = "installer-";

    public static string DefaultCacheDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LogSentinel", "cache");

    /// <summary>
    /// Deletes the cached installers below throughVersion, and with inclusive also the one equal to
    /// it; returns how many were deleted.
    /// </summary>
    public static int PurgeThroughVersion(string cacheDirectory, string throughVersion, bool inclusive, Action<string>? log)
    {
        if (!Directory.Exists(cacheDirectory))
            return 0;

        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(cacheDirectory, Prefix + "*.exe"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var version = name.Substring(Prefix.Length).Replace('_', '.');
            var compare = SemVerComparer.Compare(version, throughVersion);
            if (compare > 0 || (compare == 0 && !inclusive))
                continue;

            try
            {
                File.Delete(path);
                removed++;
                log?.Invoke($"удалён {path}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"не удалось удалить {path}: {ex.Message}");
            }
        }

        return removed;
    }
}
