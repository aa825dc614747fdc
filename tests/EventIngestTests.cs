/*
 * Tests of event ingest. Exported event XML is placed in the agent's event log folder, then the
 * tests check the normalized batch the stub server receives, the local spool, the dead-letter
 * folder and the watermark file. The watermark tests drive IngestWatermarkStore in process against
 * the agent's log folder, between agent runs.
 */
using System.Text.Json.Nodes;
using IxraNex.Configuration;
using IxraNex.Ingest;
using Xunit;

namespace LogSentinelAgent.Tests;

public class EventIngestTests
{
    /// <summary>
    /// The fragment starts with a comma because AgentInstall splices it into the Agent object.
    /// </summary>
    private const string V2 = ""","EnableV2EventIngest":true""";

    /// <summary>
    /// Writes seven events. The test expects five in the batch: event 4999 and the 4624 aged 30
    /// days are dropped. Record id 0 writes no EventRecordID element.
    /// </summary>
    private static AgentInstall AgentWithEvents(StubServer server, string settings = V2)
    {
        var agent = new AgentInstall(server, settings).WithKey();
        var hour = TimeSpan.FromHours(1);
        agent.WriteEvents("Security",
            AgentInstall.Event(4624, 11, hour, ("TargetDomainName", "CORP"), ("TargetUserName", "alice"), ("IpAddress", "10.1.2.3")),
            AgentInstall.Event(4625, 0, hour, ("TargetUserName", "bob"), ("SubjectUserName", "-")),
            AgentInstall.Event(4698, 12, hour, ("SubjectDomainName", "CORP"), ("SubjectUserName", "adm"), ("TaskName", @"\Evil")),
            AgentInstall.Event(4999, 13, hour),
            AgentInstall.Event(4624, 14, TimeSpan.FromDays(30)));
        agent.WriteEvents("System", AgentInstall.Event(7045, 21, hour, ("ServiceName", "EvilSvc"), ("ImagePath", @"C:\evil.exe")));
        agent.WriteEvents("Microsoft-Windows-PowerShell/Operational",
            AgentInstall.Event(4104, 31, hour, ("ScriptBlockText", new string('A', 5000)), ("Path", @"C:\x.ps1")));
        return agent;
    }

    private static string WatermarkPath(AgentInstall agent) => Path.Combine(agent.LogDir, "ingest-watermark.json");

    private static DateTime ReadWatermark(AgentInstall agent) =>
        DateTime.Parse((string)JsonNode.Parse(File.ReadAllText(WatermarkPath(agent)))!["eventIngestPeriodEndUtc"]!).ToUniversalTime();

    [Fact]
    public void OnceCollectsNormalizesSpoolsAndUploads()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        var agent = AgentWithEvents(server);

        var (exit, output) = agent.Run("--once");

        Assert.True(exit == 0, output);
        var batch = JsonNode.Parse(Assert.Single(server.Received("events-ingest")))!;
        // Each key is eventId*100+recordId. For example 4624 and record 11 give 462411, and the
        // 4625 without a record id gives 462500.
        var events = batch["events"]!.AsArray().ToDictionary(e => (int)e!["eventId"]! * 100 + (int)e["recordId"]!, e => e!);
        Assert.Equal([410400 + 31, 462400 + 11, 462500, 469800 + 12, 704500 + 21], events.Keys.Order());
        Assert.Equal("successful_logon", (string?)events[462411]["normalizedType"]);
        Assert.Equal(@"CORP\alice", (string?)events[462411]["targetUser"]);
        Assert.Equal("10.1.2.3", (string?)events[462411]["ipAddress"]);
        // With a record id, the uid ends in log name, record id and creation time.
        Assert.EndsWith(":Security:11:" + (string?)events[462411]["timeCreatedUtc"], (string?)events[462411]["eventUid"]);
        // Without a record id, the uid uses a hash form instead.
        Assert.Contains(":Security:hash:", (string?)events[462500]["eventUid"]);
        // A SubjectUserName of "-" is expected to give no subjectUser at all.
        Assert.Null(events[462500]["subjectUser"]);
        Assert.Equal(@"\Evil", (string?)events[469812]["taskName"]);
        Assert.Equal("EvilSvc", (string?)events[704521]["fields"]!["ServiceName"]);
        // The 5000-character script block is expected cut to 4096 characters.
        Assert.Equal(4096, ((string)events[410431]["fields"]!["ScriptBlockText"]!).Length);
        Assert.Equal(@"C:\x.ps1", (string?)events[410431]["path"]);
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.LogDir, "spool")));
        Assert.True(File.Exists(WatermarkPath(agent)));
    }

    [Fact]
    public void NoUploadWritesLocalCopiesOnly()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        var agent = AgentWithEvents(server);

        // --no-upload keeps the batch as a local events_batch_*.json copy.
        Assert.Equal(0, agent.Run("--no-upload").ExitCode);

        var copy = Assert.Single(Directory.GetFiles(agent.LogDir, "events_batch_*.json"));
        Assert.Equal(5, JsonNode.Parse(File.ReadAllText(copy))!["events"]!.AsArray().Count);
        Assert.Empty(server.Received("events-ingest"));
        // No watermark is written, so a later run collects the same period again.
        Assert.False(File.Exists(WatermarkPath(agent)));
    }

    [Fact]
    public void RefusedBatchGoesToDeadLetterAndAuthFailureKeepsTheSpool()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        var agent = AgentWithEvents(server);
        var spool = Directory.CreateDirectory(Path.Combine(agent.LogDir, "spool")).FullName;
        agent.Run("--no-upload"); // runs the startup migrations, which clear the spool once
        // The zero-filled name sorts ahead of other batches. The body has only a schemaVersion,
        // which the server is expected to refuse.
        File.WriteAllText(Path.Combine(spool, "00000000_000000_0000000_bad.json"), """{"schemaVersion":"1.0"}""");

        // The test expects exit code 6, with the batch moved to dead-letter and a .reason.txt
        // beside it.
        Assert.Equal(6, agent.Run("--once").ExitCode);
        Assert.Contains("schemaVersion", File.ReadAllText(Path.Combine(spool, "dead-letter", "00000000_000000_0000000_bad.json.reason.txt")));

        agent.WithKey("wrong-key");
        agent.WriteEvents("Security", AgentInstall.Event(4624, 99, TimeSpan.FromSeconds(1)));
        Assert.Equal(5, agent.Run("--once").ExitCode);
        // After an auth failure the test expects two batch files still in the spool. GetFiles is
        // not recursive, so dead-letter is not counted.
        Assert.Equal(2, Directory.GetFiles(spool, "*.json").Length);
    }

    [Fact]
    public void WindowResumesFromWatermarkWithinTheBounds()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        // The window is at most one hour long, the overlap ten minutes and the furthest lookback
        // 200 hours.
        var agent = new AgentInstall(server, V2 + ""","EventMaxWindowHours":1,"WatermarkOverlap":"00:10:00","WatermarkMaxLookbackHours":200""").WithKey();
        agent.Run("--no-upload"); // startup migrations reset the watermark once
        // The default filters' log names, so the saved watermark belongs to the same set of logs
        // the agent reads.
        var logs = new AgentOptions().GetEffectiveEventLogFilters().Select(f => f.LogName).ToList();
        var store = new IngestWatermarkStore(new FixedOptions(new AgentOptions { LogDirectory = agent.LogDir }));

        // Worked case: the watermark is 3 hours ago, so the start is 3h10m ago after the overlap
        // and the end is one hour later, at 2h10m ago.
        var mark = DateTime.UtcNow.AddHours(-3);
        store.SaveEventIngestPeriodEndUtc(mark, logs);
        agent.Run("--once");
        Assert.Equal(mark.AddMinutes(-10).AddHours(1), ReadWatermark(agent), TimeSpan.FromSeconds(1));

        // 300 hours is beyond the 200-hour lookback. The start is clamped to 200 hours ago, and
        // the test expects the end at 199 hours ago with no overlap taken off.
        store.SaveEventIngestPeriodEndUtc(DateTime.UtcNow.AddHours(-300), logs);
        agent.Run("--once");
        Assert.Equal(DateTime.UtcNow.AddHours(-199), ReadWatermark(agent), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void WatermarkBelongsToItsSetOfLogs()
    {
        var store = new IngestWatermarkStore(new FixedOptions(new AgentOptions { LogDirectory = TestSupport.TempDir() }));
        var end = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        store.SaveEventIngestPeriodEndUtc(end, ["Security", "System"]);

        // Log names match regardless of case and order.
        Assert.Equal(end, store.TryReadEventIngestPeriodEndUtc(["system", "SECURITY"]));
        // A different set, even a subset, reads no watermark.
        Assert.Null(store.TryReadEventIngestPeriodEndUtc(["Security"]));
    }
}
