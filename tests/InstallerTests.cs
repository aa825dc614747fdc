/*
 * Tests of the setup program run under Mono: console installs, package-only restore, help text and
 * a GUI run driven through Xvfb and xdotool. The service state file that sc.exe keeps in the
 * per-test folder shows whether a service was registered and started. One test also hands an
 * update to the built updater and checks that local settings survive it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace LogSentinelAgent.Tests;

/// <summary>The built setup program under Mono, with the SCM stand-in's sc.exe on PATH.</summary>
public class InstallerTests
{
    /// <summary>
    /// The setup program is built for net48 under the same configuration as the tests.
    /// </summary>
    private static readonly string SetupExe =
        Path.Combine(TestSupport.RepoRoot, "002_Installer", "bin", TestSupport.Configuration, "net48", "LogSentinelAgent.Installer.exe");

    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own host-state folder.
    /// </summary>
    private readonly string _standIn = TestSupport.TempDir();

    private Dictionary<string, string> Env(string? display = null)
    {
        // stubs/bin goes first on PATH so the setup program finds the sc.exe found there before
        // any other.
        var env = new Dictionary<string, string>
        {
            ["LOGSENTINEL_WINDOWS_STANDIN"] = _standIn,
            ["MONO_IOMAP"] = "all",
            ["PATH"] = Path.Combine(TestSupport.RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"),
        };
        // DISPLAY is set only for the GUI test; the other runs have none.
        if (display is not null)
            env["DISPLAY"] = display;
        return env;
    }

    /// <summary>
    /// --no-elevation comes before every caller argument.
    /// </summary>
    private (int ExitCode, string Output) Setup(params string[] args) =>
        TestSupport.Run("mono", [SetupExe, "--no-elevation", .. args], Env());

    private string ServiceState() => File.ReadAllText(Path.Combine(_standIn, "services", "LogSentinelAgent.service"));

    private static JsonNode Local(string dir) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.Local.json")))!["Agent"]!;

    [Fact]
    public void ConsoleFreshInstallThenSilentUpdateThroughTheUpdater()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        var target = Path.Combine(TestSupport.TempDir(), "agent");

        // Without --base-url and --api-key a console install is expected to exit 1 and name both
        // options.
        var missing = Setup("--no-gui", "--target-dir", target, "--org", "Acme");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("--base-url, --api-key", missing.Output);

        var (exit, output) = Setup("--no-gui", "--target-dir", target, "--org", "Acme", "--base-url", server.Url,
            "--api-key", TestSupport.AgentKey, "--host-group", "hg");
        Assert.True(exit == 0, output);
        Assert.Contains("версия пакета: 1.6.0", output);
        Assert.True((bool)Local(target)["EnableV2EventIngest"]!);
        Assert.Contains("state=RUNNING", ServiceState());
        // The installed agent is run from its target folder to prove the install works as written.
        var agentRun = TestSupport.Run("dotnet", [Path.Combine(target, "LogSentinelAgent.dll"), "--once"], Env(), target);
        Assert.True(agentRun.ExitCode == 0, agentRun.Output);

        // Changes the host group by hand, so the update below can show that local settings are
        // kept.
        File.WriteAllText(Path.Combine(target, "appsettings.Local.json"),
            File.ReadAllText(Path.Combine(target, "appsettings.Local.json")).Replace("\"hg\"", "\"kept-group\""));
        var setupScript = Path.Combine(TestSupport.TempDir(), "setup.exe");
        // Wraps the setup program in a script, so the updater can run it as a single executable
        // file.
        File.WriteAllText(setupScript, $"#!/bin/sh\nexec mono \"{SetupExe}\" --no-elevation \"$@\"\n");
        // Binary 111_101_101 is octal 755: read, write and execute for the owner, and read and
        // execute for group and others.
        File.SetUnixFileMode(setupScript, (UnixFileMode)0b111_101_101);
        // The Env() entries are copied into a new dictionary before the OTA key is added; the hash
        // is of the wrapper script the updater is told to run.
        var update = TestSupport.Run("dotnet",
        [
            TestSupport.BuiltDll("001_LogSentinelUpdater", "LogSentinelUpdater"), "--install", setupScript,
            "--sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setupScript))),
            "--install-dir", target, "--machine-guid", "g", "--to-version", "1.6.0",
        ], new Dictionary<string, string>(Env()) { ["LOG_SENTINEL_OTA_API_KEY"] = TestSupport.AgentKey });
        Assert.True(update.ExitCode == 0, update.Output);
        Assert.Contains("Обновление завершено", update.Output);
        Assert.Equal("kept-group", (string?)Local(target)["HostGroup"]);
        Assert.Contains("\"success\"", server.Received("update-status").Last());
        Assert.Contains("state=RUNNING", ServiceState());
    }

    [Fact]
    public void PackagesRestoreAMissingLocalFileWithoutStarting()
    {
        var target = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(target, "appsettings.json"), """{"Agent":{"OrganizationName":"Kept Org"}}""");

        // --packages with --no-start copies the program files into a folder that has
        // appsettings.json but no appsettings.Local.json.
        var (exit, output) = Setup("--no-gui", "--packages", "--no-start", "--target-dir", target);

        Assert.True(exit == 0, output);
        Assert.True(File.Exists(Path.Combine(target, "LogSentinelAgent.dll")));
        // The organization is expected in the newly written local file, taken from the existing
        // appsettings.json.
        Assert.Equal("Kept Org", (string?)Local(target)["OrganizationName"]);
        Assert.True((bool)Local(target)["EnableV2EventIngest"]!);
        // No services folder means sc.exe never ran.
        Assert.False(Directory.Exists(Path.Combine(_standIn, "services")));
    }

    [Fact]
    public void HelpAndUnknownOption()
    {
        var help = Setup("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("/TARGETDIR=DIR", help.Output);
        var unknown = Setup("--bogus");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("--bogus", unknown.Output);
    }

    [Fact]
    public void WindowRefusesAnEmptyOrganizationAndInstalls()
    {
        // Picks the first display number from 90 to 99 that has no X socket; if none is free,
        // First throws.
        var number = Enumerable.Range(90, 10).First(n => !File.Exists($"/tmp/.X11-unix/X{n}"));
        var display = ":" + number;
        using var xvfb = Process.Start("Xvfb", display + " -screen 0 1024x768x24")!;
        // Waits up to about ten seconds for Xvfb's socket to appear.
        for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); i++)
            Thread.Sleep(100);
        var target = Path.Combine(TestSupport.TempDir(), "gui");
        // Without --no-gui the setup program opens its window.
        var psi = new ProcessStartInfo("mono") { ArgumentList = { SetupExe, "--no-elevation" }, UseShellExecute = false };
        foreach (var (k, v) in Env(display))
            psi.Environment[k] = v;
        using var window = Process.Start(psi)!;
        try
        {
            void Xdo(params string[] args) => TestSupport.Run("xdotool", args, Env(display));
            string[] Windows(params string[] options) => TestSupport.Run("xdotool",
                ["search", .. options, "--onlyvisible", "--name", "^LogSentinel Agent Setup$"],
                Env(display)).Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // --sync waits for the window, and the first match is taken as the main window.
            var main = Windows("--sync")[0];
            // Any other visible window with the same title counts as a message box.
            string[] Messages() => Windows().Where(w => w != main).ToArray();
            // The window may take a moment to take keys: each step is repeated until its effect shows.
            bool Until(Func<bool> done, Action step)
            {
                for (var end = DateTime.UtcNow.AddSeconds(30); !done(); Thread.Sleep(700))
                {
                    if (DateTime.UtcNow > end)
                        return false;
                    step();
                }

                return true;
            }

            // Return with the organization still empty must raise a message.
            Assert.True(Until(() => Messages().Length > 0, () => Xdo("windowfocus", "--sync", main, "key", "Return")),
                "no message for the empty organization");
            // Each pass presses Return on every open message until none are left.
            Assert.True(Until(() => Messages().Length == 0, () =>
            {
                foreach (var message in Messages())
                    Xdo("windowfocus", "--sync", message, "key", "Return");
            }));
            Xdo("windowfocus", "--sync", main);
            // Fills the fields in Tab order; the fourth is left empty.
            foreach (var field in new[] { "Gui Org", "http://127.0.0.1:9", "key-1", "", target })
            {
                // ctrl+a selects any existing text, so typing replaces it.
                Xdo("key", "ctrl+a");
                Xdo("type", "--delay", "10", field);
                Xdo("key", "Tab");
            }

            Xdo("key", "Return");
            // The result is not checked; the assertions below fail if setup never registered the
            // service.
            Until(() => File.Exists(Path.Combine(_standIn, "services", "LogSentinelAgent.service")), () => { });
            Assert.Equal("Gui Org", (string?)Local(target)["OrganizationName"]);
            Assert.Contains("state=RUNNING", ServiceState());
        }
        finally
        {
            // Runs even when an assertion fails, so neither the window nor Xvfb outlives the test.
            window.Kill();
            TestSupport.Run("kill", [xvfb.Id.ToString()]);
        }
    }
}
