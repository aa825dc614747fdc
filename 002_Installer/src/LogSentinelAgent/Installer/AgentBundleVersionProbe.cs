/*
 * Reads the agent version either from an installed directory or from the agent executable inside
 * the zip bundle embedded in this assembly. For the bundle, the matching entry is extracted to a
 * temporary file only long enough to read its version, and that file is then deleted.
 */
using System.IO.Compression;
using System.Reflection;
using System.Linq;
using LogSentinelAgent.Common;

namespace LogSentinelAgent.Installer;

/// <summary>Только чтение версии — без извлечения файлов установки на диск.</summary>
internal static class AgentBundleVersionProbe
{
    internal const string EmbeddedBundleResourceName = "LogSentinelAgent.AgentBundle.zip";

    /// <summary>
    /// A null directory is passed on as an empty string.
    /// </summary>
    public static string? TryReadFromDirectory(string? directory) =>
        AgentVersionReader.TryReadVersionFromDirectory(directory ?? "");

    public static string? TryReadFromEmbeddedBundle()
    {
        using var stream = EmbeddedBundleHelper.GetBundleStream(Assembly.GetExecutingAssembly(), EmbeddedBundleResourceName);
        if (stream is null)
            return null;

        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        // Entries match by file name alone, case-insensitively, so one in any folder of the
        // archive qualifies, and the first match wins.
        var entry = archive.Entries.FirstOrDefault(e =>
            string.Equals(e.Name, "LogSentinelAgent.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.Name, "IxraNex.exe", StringComparison.OrdinalIgnoreCase));
        if (entry is null || string.IsNullOrEmpty(entry.Name))
            return null;

        // The "N" GUID format gives 32 hex digits without hyphens, so concurrent runs get distinct
        // temp files.
        var tempPath = Path.Combine(Path.GetTempPath(), "lsa-setup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            entry.ExtractToFile(tempPath, overwrite: true);
            return AgentVersionReader.TryReadExeVersion(tempPath);
        }
        catch
        {
            return null;
        }
        finally
        {
            // A failed delete is swallowed so cleanup never replaces the version result.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }
}
