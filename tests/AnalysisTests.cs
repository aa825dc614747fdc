/*
 * Tests of analysis reports. Full agent runs go against the stub server, which also answers the
 * LLM API because AgentInstall points the LLM base URL at it. In-process checks cover
 * AnalysisPipeline.IsDue scheduling.
 */
using System.Text.Json.Nodes;
using IxraNex.Analysis;
using IxraNex.Configuration;
using Xunit;

namespace LogSentinelAgent.Tests;

public class AnalysisTests
{
    /// <summary>
    /// Takes the last analysis_report_*.json file name in sort order.
    /// </summary>
    private static JsonNode LatestReport(AgentInstall agent) =>
        JsonNode.Parse(File.ReadAllText(Directory.GetFiles(agent.LogDir, "analysis_report_*.json").Order().Last()))!;

    [Fact]
    public void RunsModulesAsksTheLlmAndUploadsOnce()
    {
        using var server = new StubServer("""{"organizationName":"Acme","configRevision":3}""");
        // analysis: true turns on EnableAnalysisReports in the local settings file.
        var agent = new AgentInstall(server, analysis: true).WithKey();

        Assert.Equal(0, agent.Run("--once").ExitCode);
        // A second run on the same schedule must not upload again, which Assert.Single below
        // checks.
        Assert.Equal(0, agent.Run("--once").ExitCode);

        var report = JsonNode.Parse(Assert.Single(server.Received("reports")))!;
        Assert.Equal(3, (int?)report["configRevision"]);
        Assert.Equal("windows", (string?)report["platform"]);
        Assert.Contains("разделы inventory", (string?)report["analysis"]);
        Assert.NotNull(report["modules"]!["eventlog"]!["total"]);
        // The security module is expected to carry an error entry instead of failing the whole
        // report.
        Assert.NotNull(report["modules"]!["security"]!["error"]);
        // The uploaded inventory section must equal the one in the local report file.
        Assert.Equal(report["modules"]!["inventory"]!.ToJsonString(), LatestReport(agent)["modules"]!["inventory"]!.ToJsonString());
    }

    [Fact]
    public void FailedLlmStillReportsAndFailedUploadKeepsTheState()
    {
        using var server = new StubServer("""{"organizationName":"Acme"}""");
        // Both the LLM key and the agent key are wrong here, so analysis fails and so does the
        // upload.
        var agent = new AgentInstall(server, ""","OrganizationName":"Acme","DeepSeekApiKey":"wrong-llm-key" """, analysis: true).WithKey("wrong-agent-key");

        // The test expects exit code 5 when the upload is refused.
        Assert.Equal(5, agent.Run("--once").ExitCode);

        var report = LatestReport(agent);
        Assert.Null(report["analysis"]);
        Assert.Contains("401", (string?)report["analysisError"]);
        // No analysis-state.json is written, so the failed run leaves the report still due.
        Assert.False(File.Exists(Path.Combine(agent.LogDir, "analysis-state.json")));
    }

    [Fact]
    public void DueOnForceNewTokenOrPassedSlot()
    {
        // Two runs a day from 06:00, checked at 19:00 local time. The asserts below put a slot
        // between 17:00 and 18:30.
        var opts = new AgentOptions { ScheduleTime = "06:00", ScheduleTimesPerDay = 2 };
        var now = new DateTime(2026, 5, 10, 19, 0, 0, DateTimeKind.Local);
        var ranAfterSlot = new AnalysisPipeline.AnalysisState { LastRunUtc = now.Date.AddHours(18.5).ToUniversalTime() };
        var ranBeforeSlot = new AnalysisPipeline.AnalysisState { LastRunUtc = now.Date.AddHours(17).ToUniversalTime() };

        // The last run at 18:30 is after the latest passed slot, so analysis is not due.
        Assert.False(AnalysisPipeline.IsDue(opts, ranAfterSlot, false, now));
        Assert.True(AnalysisPipeline.IsDue(opts, ranBeforeSlot, false, now));
        // A state that has never run is always due.
        Assert.True(AnalysisPipeline.IsDue(opts, new AnalysisPipeline.AnalysisState(), false, now));
        // The force flag overrides the schedule.
        Assert.True(AnalysisPipeline.IsDue(opts, ranAfterSlot, true, now));

        opts.AnalysisRunNowToken = "t1";
        // A run-now token the state has not yet seen makes analysis due.
        Assert.True(AnalysisPipeline.IsDue(opts, ranAfterSlot, false, now));
        ranAfterSlot.LastRunNowToken = "t1";
        // Once LastRunNowToken matches, the same token no longer triggers a run.
        Assert.False(AnalysisPipeline.IsDue(opts, ranAfterSlot, false, now));
    }
}
