using System.Diagnostics;

namespace LogSentinelAgent.Common;

public static class AgentVersionReader
{
    /// <summary>
    /// The agent binary first; the managed LogSentinelAgent.dll beside it carries the same version
    /// and answers where the binary has no readable version.
    /// </summary>
    public static string? TryReadVersionFromDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return null;

        return TryReadExeVersion(Path.Combine(directory, "LogSentinelAgent.exe"))
            ?? TryReadExeVersion(Path.Combine(directory, "LogSentinelAgent.dll"));
    }

    public static string? TryReadExeVersion(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            var version = FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim();
            return string.IsNullOrEmpty(version) ? null : version;
        }
        catch
        {
            return null;
        }
    }
}
