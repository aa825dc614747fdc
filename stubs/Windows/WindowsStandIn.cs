// Windows host stand-ins: the folder that keeps their state (services, DPAPI keys, exported event
// logs). LOGSENTINEL_WINDOWS_STANDIN names it; by default a logsentinel-windows folder in the temp
// folder. Compiled only on non-Windows build hosts.
namespace WindowsStandIns;

internal static class WindowsStandIn
{
    public static string Root
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("LOGSENTINEL_WINDOWS_STANDIN");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Path.GetTempPath(), "logsentinel-windows")
                : configured;
        }
    }

    public static string Combine(params string[] parts)
    {
        var path = Path.Combine(new[] { Root }.Concat(parts).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }
}
