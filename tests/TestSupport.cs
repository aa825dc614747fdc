/*
 * Shared test helpers. They locate the repository and the built programs, run processes and
 * capture their output, and hand out temp folders that are deleted at process exit. StubServer
 * starts the stub server process and reads back the bodies it received. AgentInstall makes a
 * private copy of the built agent wired to that server. FixedOptions feeds fixed AgentOptions to
 * agent classes tested in process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogSentinelAgent.Tests;

/// <summary>Paths of the built programs, process runs, temp folders and the stub server.</summary>
internal static class TestSupport
{
    /// <summary>
    /// The stub server is started with these as its accepted agent key and LLM key.
    /// </summary>
    public const string AgentKey = "test-agent-key";
    public const string LlmKey = "test-llm-key";

    /// <summary>
    /// Found by walking up from the test binaries to the folder holding LogSentinelAgent.sln.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    // bin/<Configuration>/net10.0 of this test assembly names the configuration of the others.
    public static readonly string Configuration =
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    /// <summary>
    /// For example, BuiltDll("003_IxraNex", "LogSentinelAgent") gives
    /// &lt;repo&gt;/003_IxraNex/bin/&lt;Configuration&gt;/net10.0/LogSentinelAgent.dll.
    /// </summary>
    public static string BuiltDll(string projectDir, string name) =>
        Path.Combine(RepoRoot, projectDir, "bin", Configuration, "net10.0", name + ".dll");

    /// <summary>
    /// The list is the one captured by the exit handler, so each folder added here is deleted at
    /// process exit.
    /// </summary>
    private static readonly List<string> TempDirs = CleanUpAtExit();

    public static string TempDir()
    {
        // A random N-format GUID in the name keeps folders from colliding across tests and runs.
        var dir = Path.Combine(Path.GetTempPath(), "lsa-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        lock (TempDirs)
            TempDirs.Add(dir);
        return dir;
    }

    private static List<string> CleanUpAtExit()
    {
        var dirs = new List<string>();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var dir in dirs)
            {
                // A child process may still hold files, so a failed delete is ignored.
                try { Directory.Delete(dir, true); } catch { /* still in use */ }
            }
        };
        return dirs;
    }

    /// <summary>
    /// Returns the exit code and stdout followed by stderr; the two streams are not interleaved.
    /// </summary>
    public static (int ExitCode, string Output) Run(
        string fileName,
        IEnumerable<string> args,
        IDictionary<string, string>? env = null,
        string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? RepoRoot,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>())
            psi.Environment[k] = v;

        using var process = Process.Start(psi)!;
        // Closing stdin gives a child that reads input an immediate end of stream instead of a
        // wait.
        process.StandardInput.Close();
        // stderr is read asynchronously while stdout is read synchronously, so a full stderr pipe
        // cannot stall the child while stdout is drained.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        // After three minutes the whole process tree is killed and the call throws.
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            process.Kill(true);
            throw new TimeoutException(fileName + " did not finish.");
        }

        return (process.ExitCode, stdout + stderr.Result);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port; the listener is disposed on return, so the
    /// caller can bind it.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "LogSentinelAgent.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }
}

/// <summary>The stub LogSentinel server (stubs/LogSentinelServer) as a process on loopback.</summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer(string? configJson = null)
    {
        // DataDir holds the config.json the server serves and a received/<endpoint> folder of
        // posted bodies.
        DataDir = TestSupport.TempDir();
        if (configJson is not null)
            File.WriteAllText(Path.Combine(DataDir, "config.json"), configJson);
        Url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        var psi = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The server gets its URL, data folder, and the fixed agent and LLM keys.
        foreach (var a in new[]
                 {
                     TestSupport.BuiltDll("stubs/LogSentinelServer", "LogSentinelServer"), "--urls", Url,
                     "--data", DataDir, "--api-key", TestSupport.AgentKey, "--llm-key", TestSupport.LlmKey,
                 })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // Log collects every output and error line, for the startup failure message.
        _process.OutputDataReceived += (_, e) => Log.Add(e.Data);
        _process.ErrorDataReceived += (_, e) => Log.Add(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        // Polls for up to about ten seconds. Any HTTP response counts as started; only connection
        // errors are retried.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(Url + "/").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("stub server did not start: " + string.Join("\n", Log));
    }

    public List<string?> Log { get; } = [];

    public string Url { get; }

    public string DataDir { get; }

    /// <summary>Bodies kept for an endpoint, in arrival order.</summary>
    public List<string> Received(string endpoint)
    {
        // Files are sorted by name with ordinal comparison, which gives arrival order.
        var dir = Path.Combine(DataDir, "received", endpoint);
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.json").Order(StringComparer.Ordinal).Select(File.ReadAllText).ToList()
            : [];
    }

    public void Dispose()
    {
        // Kills the whole process tree; if the process has already exited, the error is ignored.
        try { _process.Kill(true); } catch { /* already gone */ }
        _process.Dispose();
    }
}

/// <summary>
/// The built agent copied into its own install folder, with appsettings.Local.json pointing at the
/// stub server and its own log folder and Windows stand-in folder.
/// </summary>
internal sealed class AgentInstall
{
    /// <summary>
    /// agentSettings is spliced just after EnableAnalysisReports inside the Agent object, so it
    /// must be empty or start with a comma.
    /// </summary>
    public AgentInstall(StubServer server, string agentSettings = "", bool analysis = false)
    {
        // Each install is its own temp copy of the built agent's files from the top folder of its
        // output.
        Dir = TestSupport.TempDir();
        var built = Path.GetDirectoryName(TestSupport.BuiltDll("003_IxraNex", "LogSentinelAgent"))!;
        foreach (var file in Directory.GetFiles(built))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        LogDir = Path.Combine(Dir, "data");
        StandIn = Path.Combine(Dir, "windows");
        // The eventlog folder is where WriteEvents puts exported XML for the agent to read.
        Directory.CreateDirectory(Path.Combine(StandIn, "eventlog"));
        // The base URL and LLM base both point at the stub server, and logs go to the install's
        // data folder.
        File.WriteAllText(LocalSettingsPath, $$$"""
            {"Agent":{"BaseUrl":"{{{server.Url}}}","LogDirectory":"{{{LogDir}}}","DeepSeekApiBase":"{{{server.Url}}}",
              "EnableAnalysisReports":{{{(analysis ? "true" : "false")}}}{{{agentSettings}}}}}
            """);
    }

    public string Dir { get; }

    public string LogDir { get; }

    public string StandIn { get; }

    public string LocalSettingsPath => Path.Combine(Dir, "appsettings.Local.json");

    /// <summary>
    /// Runs inside the install folder, with its own host-state folder set through the environment.
    /// </summary>
    public (int ExitCode, string Output) Run(params string[] args) =>
        TestSupport.Run("dotnet", [Path.Combine(Dir, "LogSentinelAgent.dll"), .. args],
            new Dictionary<string, string> { ["LOGSENTINEL_WINDOWS_STANDIN"] = StandIn }, Dir);

    /// <summary>
    /// Asserts the key was stored and returns the install for chaining. A later call replaces the
    /// key.
    /// </summary>
    public AgentInstall WithKey(string key = TestSupport.AgentKey)
    {
        var (exit, output) = Run("--protect-key", key);
        Assert.True(exit == 0, output);
        return this;
    }

    /// <summary>Exported events in the form wevtutil qe /f:xml writes.</summary>
    public void WriteEvents(string logName, params string[] events)
    {
        // A log name with a slash such as Microsoft-Windows-PowerShell/Operational becomes a
        // subfolder, created here.
        var path = Path.Combine(StandIn, "eventlog", logName + ".xml");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, string.Concat(events));
    }

    /// <summary>
    /// Creation time is now minus age, with seven fractional digits and a Z. A recordId of 0 or
    /// less writes no EventRecordID, and data values are XML-escaped.
    /// </summary>
    public static string Event(int id, long recordId, TimeSpan age, params (string Name, string Value)[] data) =>
        "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Test'/>"
        + $"<EventID>{id}</EventID><Level>0</Level><TimeCreated SystemTime='{DateTime.UtcNow - age:yyyy-MM-ddTHH:mm:ss.fffffff}Z'/>"
        + (recordId > 0 ? $"<EventRecordID>{recordId}</EventRecordID>" : "") + "</System><EventData>"
        + string.Concat(data.Select(d => $"<Data Name='{d.Name}'>{System.Security.SecurityElement.Escape(d.Value)}</Data>"))
        + "</EventData></Event>";
}

/// <summary>Fixed options for the agent's classes tested in-process.</summary>
internal sealed class FixedOptions(IxraNex.Configuration.AgentOptions value)
    : Microsoft.Extensions.Options.IOptionsMonitor<IxraNex.Configuration.AgentOptions>
{
    public IxraNex.Configuration.AgentOptions CurrentValue => value;

    public IxraNex.Configuration.AgentOptions Get(string? name) => value;

    /// <summary>
    /// The value never changes, so no listener is kept and null is returned.
    /// </summary>
    public IDisposable? OnChange(Action<IxraNex.Configuration.AgentOptions, string?> listener) => null;
}
