/*
 * End-to-end tests of the agent. Each test copies the built agent into a temp install, points it
 * at a stub server process and checks what a run writes locally and what it posts. The usual order
 * is: build a StubServer whose data folder holds the config.json it serves, build an AgentInstall,
 * store a key with WithKey, call Run with flags, then read server.Received(endpoint) and
 * appsettings.Local.json. The last two tests call the config merger and the config client in
 * process instead of running the agent.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using IxraNex.Configuration;
using IxraNex.Ingest;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LogSentinelAgent.Tests;

public class AgentTests
{
    /// <summary>
    /// The result is null-forgiven, so the text must be a JSON object or array; the literal "null"
    /// would parse to null.
    /// </summary>
    private static JsonNode Json(string text) => JsonNode.Parse(text)!;

    [Fact]
    public void ProtectKeyThenOncePullsConfigAndPostsHealthAndMetrics()
    {
        using var server = new StubServer("""{"organizationName":"Acme","hostGroup":"hg","exchangeIntervalSeconds":300,"configRevision":5}""");
        // WithKey runs --protect-key on this install before any --once run, so the run can
        // authenticate to the stub server.
        var agent = new AgentInstall(server).WithKey();

        var (exit, output) = agent.Run("--once");

        // The agent's output is the failure message, so a non-zero exit shows the agent's own log.
        Assert.True(exit == 0, output);
        Assert.Contains("configRevision=5", output);
        var local = Json(File.ReadAllText(agent.LocalSettingsPath))["Agent"]!;
        Assert.Equal("Acme", (string?)local["OrganizationName"]);
        Assert.Equal("hg", (string?)local["HostGroup"]);
        // The served exchangeIntervalSeconds of 300 is expected back as the TimeSpan text 00:05:00
        // under CollectionInterval.
        Assert.Equal("00:05:00", (string?)local["CollectionInterval"]);
        // Assert.Single requires exactly one health body from a single --once run.
        Assert.Equal("running", (string?)Json(Assert.Single(server.Received("health")))["serviceStatus"]);
        Assert.Contains("drives", Assert.Single(server.Received("metrics")));
    }

    [Fact]
    public void RefusesWithoutKeyAndWithTemplateOrganization()
    {
        using var server = new StubServer();
        var agent = new AgentInstall(server);
        // The install has no key yet, and the test expects exit code 3.
        Assert.Equal(3, agent.Run("--once").ExitCode);
        // WithKey changes this same install, so call order matters. Now there is a key, but the
        // stub serves no config.json and the local file sets no OrganizationName, and the test
        // expects exit code 2.
        Assert.Equal(2, agent.WithKey().Run("--once").ExitCode);
        // A key that is only whitespace must be refused with any non-zero exit.
        Assert.NotEqual(0, agent.Run("--protect-key", " ").ExitCode);
    }

    [Fact]
    public void ServiceRunsCyclesOnTheInterval()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        // The settings fragment starts with a comma because AgentInstall splices it after the last
        // property of the Agent object. A one-second interval lets several cycles pass within the
        // wait.
        var agent = new AgentInstall(server, ""","CollectionInterval":"00:00:01" """).WithKey();
        // Runs the agent with no flags as a long-lived process. The environment variable sends its
        // host state into this install's folder.
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(agent.Dir, "LogSentinelAgent.dll"))
        {
            WorkingDirectory = agent.Dir,
            RedirectStandardOutput = true,
            Environment = { ["LOGSENTINEL_WINDOWS_STANDIN"] = agent.StandIn },
        };
        using var process = System.Diagnostics.Process.Start(psi)!;
        // Output is redirected, so it is drained asynchronously with a no-op handler; otherwise
        // the child could block once the pipe buffer fills.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        var until = DateTime.UtcNow.AddSeconds(60);
        // Three health posts mean three cycles. The wait gives up after 60 seconds and the
        // assertion below then fails.
        while (server.Received("health").Count < 3 && DateTime.UtcNow < until)
            Thread.Sleep(200);
        process.Kill(true);
        Assert.True(server.Received("health").Count >= 3);
    }

    [Fact]
    public void StartupMigrationsRunOnceOverOldState()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        var agent = new AgentInstall(server).WithKey();
        // Old on-disk state for the migrations to find: a spool with a batch file in it and a
        // watermark file.
        Directory.CreateDirectory(Path.Combine(agent.LogDir, "spool"));
        File.WriteAllText(Path.Combine(agent.LogDir, "ingest-watermark.json"), "{}");
        File.WriteAllText(Path.Combine(agent.LogDir, "spool", "v1_batch.json"), "{}");

        var first = agent.Run("--once");
        Assert.Contains("2026-05-22-v2-catchup-window", first.Output);
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.LogDir, "spool")));
        // The test expects the watermark to be renamed with a pre-v2 suffix instead of deleted.
        Assert.Single(Directory.GetFiles(agent.LogDir, "ingest-watermark.json.pre-v2-*"));
        Assert.Equal(48, (int?)Json(File.ReadAllText(agent.LocalSettingsPath))["Agent"]!["EventMaxWindowHours"]);
        // agent-migrations.json records applied migration ids, which is what keeps them from
        // running again.
        Assert.Contains("2026-05-19-v2-cutover", File.ReadAllText(Path.Combine(agent.LogDir, "agent-migrations.json")));

        // The second run must print no migration line, so each migration runs once per install.
        Assert.DoesNotContain("Миграция", agent.Run("--once").Output);
    }

    [Fact]
    public void OtaDownloadsReportsAndLaunchesTheUpdater()
    {
        using var server = new StubServer();
        var installer = Path.Combine(server.DataDir, "installer.exe");
        // A shell script standing in for the installer. It writes each argument on its own line to
        // setup-args in its own folder, so the test can see where it ran and with what.
        File.WriteAllText(installer, "#!/bin/sh\nfor a; do echo \"$a\"; done > \"$(dirname \"$0\")/setup-args\"\n");
        // Convert.ToHexString yields upper-case hex of the script's SHA-256, which is served as
        // the expected hash.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer)));
        // With a $$$ raw string, only {{{...}}} interpolates, so the JSON's single braces stay
        // literal.
        File.WriteAllText(Path.Combine(server.DataDir, "config.json"), $$$"""
            {"organizationName":"Acme","desiredAgentVersion":"9.9.9",
             "agentUpdate":{"isInstall":true,"installerUrl":"/api/v1/agent/installer","sha256":"{{{sha}}}"}}
            """);
        // The updater's native launcher sits beside its built dll under the same name without an
        // extension.
        var updater = Path.Combine(Path.GetDirectoryName(TestSupport.BuiltDll("001_LogSentinelUpdater", "LogSentinelUpdater"))!, "LogSentinelUpdater");
        var agent = new AgentInstall(server, $$""","OtaUpdaterPath":"{{updater}}" """).WithKey();

        // The agent run returns 0 while the updater works on after it, so the test polls for
        // status posts.
        Assert.Equal(0, agent.Run("--once").ExitCode);

        var until = DateTime.UtcNow.AddSeconds(30);
        while (server.Received("update-status").Count < 3 && DateTime.UtcNow < until)
            Thread.Sleep(200);
        var statuses = server.Received("update-status").Select(s => (string?)Json(s)["status"]).ToList();
        Assert.Equal(["downloading", "installing", "failed"], statuses);
        // setup-args appears in the agent's cache folder, and the script writes next to itself, so
        // the installer was run from there.
        var args = File.ReadAllLines(Path.Combine(agent.LogDir, "cache", "setup-args"));
        Assert.Equal(["/SILENT", "/UPDATE", "/TARGETDIR=" + agent.Dir.TrimEnd('/')], args);
    }

    [Fact]
    public void OtaBacksOffAfterConsecutiveFailuresAndResetsOnceCurrent()
    {
        using var server = new StubServer();
        File.WriteAllText(Path.Combine(server.DataDir, "installer.exe"), "setup");
        // A sha256 of "00" cannot match any SHA-256 digest, which has 64 hex digits, so each
        // attempt is expected to end in failed.
        var config = """{"organizationName":"Acme","desiredAgentVersion":"9.9.9","agentUpdate":{"isInstall":true,"installerUrl":"/api/v1/agent/installer","sha256":"00"}}""";
        File.WriteAllText(Path.Combine(server.DataDir, "config.json"), config);
        // With at most two consecutive failures, runs one and two each post downloading then
        // failed. Run three falls in the backoff and posts nothing, so three runs give four
        // statuses.
        var agent = new AgentInstall(server, ""","OtaMaxConsecutiveFailures":2""").WithKey();
        var statePath = Path.Combine(agent.LogDir, "ota-state.json");

        agent.Run("--once");
        agent.Run("--once");
        agent.Run("--once");

        Assert.Equal(["downloading", "failed", "downloading", "failed"],
            server.Received("update-status").Select(s => (string?)Json(s)["status"]));
        // ota-state.json is expected to hold a backoff deadline after the second failure.
        Assert.NotNull(Json(File.ReadAllText(statePath))["backoffUntilUtc"]);

        // With the desired version lowered to 1.0.0, the next run is expected to report success,
        // set consecutiveFailures to 0 and clear the backoff even though it was still in force.
        File.WriteAllText(Path.Combine(server.DataDir, "config.json"), config.Replace("9.9.9", "1.0.0"));
        agent.Run("--once");
        Assert.Equal("success", (string?)Json(server.Received("update-status").Last())["status"]);
        Assert.Equal(0, (int?)Json(File.ReadAllText(statePath))["consecutiveFailures"]);
        Assert.Null(Json(File.ReadAllText(statePath))["backoffUntilUtc"]);
    }

    [Fact]
    public void MergeWritesOnlyWhatDiffers()
    {
        var dir = TestSupport.TempDir();
        // The organization has surrounding spaces to check trimming; an interval of 10 seconds is
        // expected back as 60.
        var dto = new AgentConfigResponseDto { OrganizationName = " Acme ", ExchangeIntervalSeconds = 10 };

        // The folder has no appsettings.Local.json yet, so every field given counts as a change.
        Assert.True(AppsettingsLocalAgentMerger.TryMerge(dir, dto, NullLogger.Instance, out var delta));
        Assert.True(delta.HasOrganization && delta.HasCollectionInterval && !delta.HasHostGroup);
        Assert.Equal("Acme", delta.OrganizationName);
        Assert.Equal(TimeSpan.FromSeconds(60), delta.CollectionInterval);

        // The same DTO again changes nothing, so TryMerge must return false.
        Assert.False(AppsettingsLocalAgentMerger.TryMerge(dir, dto, NullLogger.Instance, out _));
        // A DTO carrying only HostGroup merges, and the organization written earlier must remain
        // in the file.
        Assert.True(AppsettingsLocalAgentMerger.TryMerge(dir, new AgentConfigResponseDto { HostGroup = "g" }, NullLogger.Instance, out delta));
        Assert.Equal("g", delta.HostGroup);
        Assert.Equal("Acme", (string?)Json(File.ReadAllText(Path.Combine(dir, "appsettings.Local.json")))["Agent"]!["OrganizationName"]);
    }

    [Fact]
    public async Task ConfigFetchResultKinds()
    {
        // The stub serves the literal JSON null as config, which the client is expected to report
        // as ParseError even with the right key.
        using var server = new StubServer("null");
        var opts = new AgentOptions { BaseUrl = server.Url };
        async Task<AgentConfigFetchResult.ResultKind> Fetch(AgentOptions o, string key) =>
            (await AgentConfigClient.FetchOnceAsync(o, "guid", "", key, null, CancellationToken.None)).Kind;

        Assert.Equal(AgentConfigFetchResult.ResultKind.ParseError, await Fetch(opts, TestSupport.AgentKey));
        // A wrong key against the same server is expected to give AuthFailure.
        Assert.Equal(AgentConfigFetchResult.ResultKind.AuthFailure, await Fetch(opts, "wrong"));
        File.WriteAllText(Path.Combine(server.DataDir, "config.json"), "{}");
        Assert.Equal(AgentConfigFetchResult.ResultKind.Success, await Fetch(opts, TestSupport.AgentKey));
        // FreePort releases its listener, so nothing answers on that port and the fetch is
        // expected to give NetworkError.
        Assert.Equal(AgentConfigFetchResult.ResultKind.NetworkError,
            await Fetch(new AgentOptions { BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}" }, TestSupport.AgentKey));
    }
}
