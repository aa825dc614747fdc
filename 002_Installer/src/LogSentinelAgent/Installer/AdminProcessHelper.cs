using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace LogSentinelAgent.Installer;

internal static class AdminProcessHelper
{
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The elevated run's exit code; null when it could not start (e.g. UAC cancelled).</summary>
    public static int? TryRelaunchElevated(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule!.FileName, JoinArguments(args))
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            using var process = Process.Start(psi);
            if (process is null)
                return null;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    /// <summary>A command line that the Windows argument rules split back into these arguments.</summary>
    public static string JoinArguments(IEnumerable<string> args) => string.Join(" ", args.Select(Quote));

    private static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            return arg;
        var escaped = Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\"");
        return "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
    }
}
