/*
 * Defines the agent's settings, each with a default value, and derives the values the rest of the
 * agent uses from them. The Resolve methods turn a blank path setting into a file or folder under
 * one log directory, so changing LogDirectory moves every path that is not set on its own. The URI
 * helpers join BaseUrl to a relative path and accept a slash on either side. The effective-value
 * getters clamp numbers and clean up lists, falling back to built-in defaults when nothing usable
 * is configured. Clone makes a separate copy and applies the same cleanup to the filter list.
 */
namespace IxraNex.Configuration;

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    public string BaseUrl { get; set; } = "https://agent-api.example";
    public string EventIngestRelativePath { get; set; } = "/api/v2/events/ingest";
    public string AgentConfigRelativePath { get; set; } = "/api/v1/agent/config";
    public bool EnableAgentConfigPull { get; set; } = true;
    public bool EnableOtaUpdate { get; set; } = true;
    public string AgentInstallerRelativePath { get; set; } = "/api/v1/agent/installer";
    public string AgentUpdateStatusRelativePath { get; set; } = "/api/v1/agent/update-status";
    public string MinOtaAgentVersion { get; set; } = "1.5.2";
    public string OtaUpdaterPath { get; set; } = "";
    public long OtaMaxInstallerBytes { get; set; } = 157286400;
    public int OtaMaxConsecutiveFailures { get; set; } = 3;
    public string OrganizationName { get; set; } = "";
    public string HostGroup { get; set; } = "";
    public TimeSpan CollectionInterval { get; set; } = TimeSpan.FromMinutes(15);
    public bool EnableStartupMigrations { get; set; } = true;
    public int EventInitialLookbackHours { get; set; } = 1;
    public int EventMaxWindowHours { get; set; } = 1;
    /// <summary>
    /// Each default filter is copied through CloneFilter, so editing this list on one instance
    /// never changes the shared static defaults. Static initializers run before any instance is
    /// built, so the field declared further down is already populated here.
    /// </summary>
    public List<EventLogFilterOptions> EventLogFilters { get; set; } = DefaultEventLogFilters.Select(CloneFilter).ToList();
    public bool UseIngestWatermark { get; set; } = true;
    /// <summary>
    /// Left blank or whitespace, ResolveWatermarkStatePath puts the file in the log directory
    /// instead.
    /// </summary>
    public string WatermarkStatePath { get; set; } = "";
    public TimeSpan WatermarkOverlap { get; set; } = TimeSpan.FromMinutes(2);
    public int WatermarkMaxLookbackHours { get; set; } = 168;
    public bool EnableHealthHeartbeat { get; set; } = true;
    public string AgentHealthRelativePath { get; set; } = "/api/v1/agent/health";
    public bool EnableHostMetrics { get; set; } = true;
    public string AgentMetricsRelativePath { get; set; } = "/api/v1/agent/metrics";
    public int HostMetricsIntervalSeconds { get; set; } = 900;
    public bool IncludeNetworkDrives { get; set; }
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromMinutes(2);
    public bool EnableGzipRequests { get; set; } = true;
    public int EventBatchMaxEvents { get; set; } = 1000;
    public long EventBatchMaxBytes { get; set; } = 5242880;
    /// <summary>
    /// Blank or whitespace means ResolveLogDirectory picks a folder under the common application
    /// data directory; the API key file, spool, watermark and analysis state follow it unless each
    /// is set separately.
    /// </summary>
    public string LogDirectory { get; set; } = "";
    public string EncryptedApiKeyPath { get; set; } = "";
    public string SpoolDirectory { get; set; } = "";
    public int LocalRetentionDays { get; set; } = 7;
    /// <summary>
    /// Written as a product with a long first factor, so the multiplication happens in long and
    /// cannot overflow int.
    /// </summary>
    public long MaxLocalStorageBytes { get; set; } = 10L * 1024 * 1024 * 1024;
    public int SpoolRetentionDays { get; set; } = 7;
    public long MaxSpoolBytes { get; set; } = 512L * 1024 * 1024;
    public int LogRetentionDays { get; set; } = 14;
    public long MaxLogFileBytes { get; set; } = 10L * 1024 * 1024;
    public string DataProtectionScope { get; set; } = "CurrentUser";
    public bool WriteWindowsEventLog { get; set; }
    public bool EnableV2EventIngest { get; set; }
    public int IngestMaxRetries { get; set; } = 5;
    public bool SaveLocalReportCopy { get; set; } = true;
    public bool EnableAnalysisReports { get; set; } = true;
    public string AnalysisReportRelativePath { get; set; } = "/api/v1/unix-reports/ingest";
    public string LlmCredentialRelativePath { get; set; } = "/api/v1/agent/llm-credential";
    /// <summary>
    /// Raw value only; read it through GetScheduleTimesPerDay, which clamps it to 1..4.
    /// </summary>
    public int ScheduleTimesPerDay { get; set; } = 1;
    /// <summary>
    /// Parsed by TryGetScheduleTime; any value that is not two numbers separated by a colon within
    /// the hour and minute ranges yields 06:00.
    /// </summary>
    public string ScheduleTime { get; set; } = "06:00";
    /// <summary>
    /// An empty list, or one with no recognised names, makes GetEffectiveAnalysisModules return its
    /// built-in list.
    /// </summary>
    public List<string> AnalysisEnabledModules { get; set; } = [];
    public string LlmProvider { get; set; } = "deepseek";
    public string LlmModel { get; set; } = "";
    public string DeepSeekApiKey { get; set; } = "";
    public string DeepSeekApiBase { get; set; } = "https://api.deepseek.com";
    public string OpenRouterApiKey { get; set; } = "";
    public string OpenRouterModel { get; set; } = "nvidia/nemotron-3-ultra-550b-a55b:free";
    public TimeSpan LlmHttpTimeout { get; set; } = TimeSpan.FromMinutes(3);
    public int AnalysisLookbackHours { get; set; } = 24;
    public int AnalysisMaxEvents { get; set; } = 20000;
    public string AnalysisStatePath { get; set; } = "";
    public string AnalysisRunNowToken { get; set; } = "";

    /// <summary>
    /// Shared across all instances, so it is never handed out directly: every reader gets copies
    /// made by CloneFilter.
    /// </summary>
    private static readonly EventLogFilterOptions[] DefaultEventLogFilters =
    [
        new()
        {
            LogName = "Security",
            EventIds = [4625, 4624, 4672, 4720, 4722, 4728, 4732, 4740, 4648, 4698, 1102],
        },
        new()
        {
            LogName = "System",
            EventIds = [7045],
        },
        new()
        {
            LogName = "Microsoft-Windows-PowerShell/Operational",
            EventIds = [4104],
        },
    ];

    /// <summary>
    /// Root for most derived paths. A configured value is returned exactly as given, with no
    /// trimming or existence check.
    /// </summary>
    public string ResolveLogDirectory()
    {
        if (!string.IsNullOrWhiteSpace(LogDirectory))
        {
            return LogDirectory;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LogSentinel");
    }

    public string ResolveEncryptedApiKeyPath()
    {
        if (!string.IsNullOrWhiteSpace(EncryptedApiKeyPath))
        {
            return EncryptedApiKeyPath;
        }

        // The default key file sits inside the log directory, so it moves whenever LogDirectory
        // changes.
        return Path.Combine(ResolveLogDirectory(), "apikey.enc");
    }

    public string ResolveSpoolDirectory()
    {
        if (!string.IsNullOrWhiteSpace(SpoolDirectory))
        {
            return SpoolDirectory;
        }

        return Path.Combine(ResolveLogDirectory(), "spool");
    }

    public string ResolveWatermarkStatePath()
    {
        if (!string.IsNullOrWhiteSpace(WatermarkStatePath))
        {
            return WatermarkStatePath;
        }

        return Path.Combine(ResolveLogDirectory(), "ingest-watermark.json");
    }

    /// <summary>
    /// Unlike the other state files, this path has no override and always lives in the log
    /// directory.
    /// </summary>
    public string ResolveMetricsStatePath()
    {
        return Path.Combine(ResolveLogDirectory(), "metrics-state.json");
    }

    public string GetEventIngestUri()
    {
        var baseTrimmed = BaseUrl.TrimEnd('/');
        var path = EventIngestRelativePath.StartsWith('/')
            ? EventIngestRelativePath
            : "/" + EventIngestRelativePath;
        return baseTrimmed + path;
    }

    public string GetAnalysisReportUri()
    {
        var baseTrimmed = BaseUrl.TrimEnd('/');
        var path = AnalysisReportRelativePath.StartsWith('/')
            ? AnalysisReportRelativePath
            : "/" + AnalysisReportRelativePath;
        return baseTrimmed + path;
    }

    public string ResolveAnalysisStatePath()
    {
        if (!string.IsNullOrWhiteSpace(AnalysisStatePath))
        {
            return AnalysisStatePath;
        }

        return Path.Combine(ResolveLogDirectory(), "analysis-state.json");
    }

    /// <summary>
    /// Clamps the configured count to 1..4: 0 or a negative value gives 1, and 7 gives 4.
    /// </summary>
    public int GetScheduleTimesPerDay()
    {
        var n = ScheduleTimesPerDay;
        if (n < 1)
        {
            return 1;
        }

        return n > 4 ? 4 : n;
    }

    /// <summary>
    /// The outputs are 06:00 whenever the method returns false, so callers can use them even on
    /// failure.
    /// </summary>
    public bool TryGetScheduleTime(out int hour, out int minute)
    {
        hour = 6;
        minute = 0;
        var raw = (ScheduleTime ?? "").Trim();
        if (raw.Length == 0)
        {
            return false;
        }

        // Needs exactly one colon, so "7:30" gives 7 and 30, while "7:30:00" or "0730" fail.
        var parts = raw.Split(':');
        if (parts.Length == 2
            && int.TryParse(parts[0], out hour)
            && int.TryParse(parts[1], out minute)
            && hour is >= 0 and <= 23
            && minute is >= 0 and <= 59)
        {
            return true;
        }

        // A failed int.TryParse writes 0 into its out argument, so the fallback time is restored
        // before returning false.
        hour = 6;
        minute = 0;
        return false;
    }

    /// <summary>
    /// Returns the requested modules, cleaned up, in the order given, or a fixed default list.
    /// </summary>
    public IReadOnlyList<string> GetEffectiveAnalysisModules()
    {
        string[] fallback =
        [
            "inventory",
            "resources",
            "security",
            "security-diff",
            "eventlog",
            "services",
            "updates",
            "firewall",
        ];
        if (AnalysisEnabledModules is null || AnalysisEnabledModules.Count == 0)
        {
            return fallback;
        }

        // Two names here, "shares" and "scheduled-tasks", are not in the fallback list, so they
        // run only when requested explicitly. Matching ignores case.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "inventory",
            "resources",
            "security",
            "security-diff",
            "eventlog",
            "services",
            "updates",
            "firewall",
            "shares",
            "scheduled-tasks",
        };
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in AnalysisEnabledModules)
        {
            // Names are trimmed and lowercased, and a repeated name is skipped through seen. For
            // example, ["Security", " security ", "bogus"] gives ["security"].
            var k = (m ?? "").Trim().ToLowerInvariant();
            if (k.Length == 0 || !allowed.Contains(k) || !seen.Add(k))
            {
                continue;
            }

            list.Add(k);
        }

        // If every entry was blank, unknown or repeated, the default list is used, so the result
        // is never empty.
        return list.Count == 0 ? fallback : list;
    }

    /// <summary>
    /// Same joining rule as GetEventIngestUri, but returns a Uri; the Uri constructor throws
    /// UriFormatException if BaseUrl does not make an absolute URI.
    /// </summary>
    public Uri ResolveAbsoluteUri(string relativePath)
    {
        var baseTrimmed = BaseUrl.TrimEnd('/');
        var path = relativePath.StartsWith('/') ? relativePath : "/" + relativePath;
        return new Uri(baseTrimmed + path);
    }

    public string ResolveOtaCacheDirectory()
    {
        return Path.Combine(ResolveLogDirectory(), "cache");
    }

    /// <summary>
    /// Keeps only filters that have a non-blank LogName and at least one event ID. Two entries with
    /// the same log name stay separate. Each call returns fresh copies with sorted, deduplicated
    /// IDs.
    /// </summary>
    public IReadOnlyList<EventLogFilterOptions> GetEffectiveEventLogFilters()
    {
        if (EventLogFilters is { Count: > 0 })
        {
            var filtered = EventLogFilters
                .Where(f => !string.IsNullOrWhiteSpace(f.LogName) && f.EventIds is { Count: > 0 })
                .Select(CloneFilter)
                .ToList();
            if (filtered.Count > 0)
            {
                return filtered;
            }
        }

        // Used both when no filters are configured and when every configured filter was dropped,
        // so collection always has at least the default logs.
        return DefaultEventLogFilters.Select(CloneFilter).ToList();
    }

    /// <summary>
    /// Builds a new instance property by property, so any property added to the class must also be
    /// added here or the copy keeps its default. The filters are not copied as they are: they pass
    /// through GetEffectiveEventLogFilters, so invalid entries are dropped and an empty list
    /// becomes the defaults. The module list is copied into a new list.
    /// </summary>
    public static AgentOptions Clone(AgentOptions o)
    {
        return new AgentOptions
        {
            BaseUrl = o.BaseUrl,
            EventIngestRelativePath = o.EventIngestRelativePath,
            AgentConfigRelativePath = o.AgentConfigRelativePath,
            EnableAgentConfigPull = o.EnableAgentConfigPull,
            EnableOtaUpdate = o.EnableOtaUpdate,
            AgentInstallerRelativePath = o.AgentInstallerRelativePath,
            AgentUpdateStatusRelativePath = o.AgentUpdateStatusRelativePath,
            MinOtaAgentVersion = o.MinOtaAgentVersion,
            OtaUpdaterPath = o.OtaUpdaterPath,
            OtaMaxInstallerBytes = o.OtaMaxInstallerBytes,
            OtaMaxConsecutiveFailures = o.OtaMaxConsecutiveFailures,
            OrganizationName = o.OrganizationName,
            HostGroup = o.HostGroup,
            CollectionInterval = o.CollectionInterval,
            EnableStartupMigrations = o.EnableStartupMigrations,
            EventInitialLookbackHours = o.EventInitialLookbackHours,
            EventMaxWindowHours = o.EventMaxWindowHours,
            EventLogFilters = o.GetEffectiveEventLogFilters().Select(CloneFilter).ToList(),
            UseIngestWatermark = o.UseIngestWatermark,
            WatermarkStatePath = o.WatermarkStatePath,
            WatermarkOverlap = o.WatermarkOverlap,
            WatermarkMaxLookbackHours = o.WatermarkMaxLookbackHours,
            EnableHealthHeartbeat = o.EnableHealthHeartbeat,
            AgentHealthRelativePath = o.AgentHealthRelativePath,
            EnableHostMetrics = o.EnableHostMetrics,
            AgentMetricsRelativePath = o.AgentMetricsRelativePath,
            HostMetricsIntervalSeconds = o.HostMetricsIntervalSeconds,
            IncludeNetworkDrives = o.IncludeNetworkDrives,
            HttpTimeout = o.HttpTimeout,
            EnableGzipRequests = o.EnableGzipRequests,
            EventBatchMaxEvents = o.EventBatchMaxEvents,
            EventBatchMaxBytes = o.EventBatchMaxBytes,
            LogDirectory = o.LogDirectory,
            EncryptedApiKeyPath = o.EncryptedApiKeyPath,
            SpoolDirectory = o.SpoolDirectory,
            LocalRetentionDays = o.LocalRetentionDays,
            MaxLocalStorageBytes = o.MaxLocalStorageBytes,
            SpoolRetentionDays = o.SpoolRetentionDays,
            MaxSpoolBytes = o.MaxSpoolBytes,
            LogRetentionDays = o.LogRetentionDays,
            MaxLogFileBytes = o.MaxLogFileBytes,
            DataProtectionScope = o.DataProtectionScope,
            WriteWindowsEventLog = o.WriteWindowsEventLog,
            IngestMaxRetries = o.IngestMaxRetries,
            SaveLocalReportCopy = o.SaveLocalReportCopy,
            EnableAnalysisReports = o.EnableAnalysisReports,
            EnableV2EventIngest = o.EnableV2EventIngest,
            AnalysisReportRelativePath = o.AnalysisReportRelativePath,
            LlmCredentialRelativePath = o.LlmCredentialRelativePath,
            ScheduleTimesPerDay = o.ScheduleTimesPerDay,
            ScheduleTime = o.ScheduleTime,
            AnalysisEnabledModules = o.AnalysisEnabledModules is { Count: > 0 }
                ? o.AnalysisEnabledModules.ToList()
                : [],
            LlmProvider = o.LlmProvider,
            LlmModel = o.LlmModel,
            DeepSeekApiKey = o.DeepSeekApiKey,
            DeepSeekApiBase = o.DeepSeekApiBase,
            OpenRouterApiKey = o.OpenRouterApiKey,
            OpenRouterModel = o.OpenRouterModel,
            LlmHttpTimeout = o.LlmHttpTimeout,
            AnalysisLookbackHours = o.AnalysisLookbackHours,
            AnalysisMaxEvents = o.AnalysisMaxEvents,
            AnalysisStatePath = o.AnalysisStatePath,
            AnalysisRunNowToken = o.AnalysisRunNowToken,
        };
    }

    /// <summary>
    /// Copies a filter with its IDs deduplicated and sorted ascending, and treats null as empty.
    /// For example, [4625, 4624, 4625] becomes [4624, 4625].
    /// </summary>
    private static EventLogFilterOptions CloneFilter(EventLogFilterOptions f)
    {
        return new EventLogFilterOptions
        {
            LogName = f.LogName,
            EventIds = (f.EventIds ?? []).Distinct().OrderBy(id => id).ToList(),
        };
    }
}

/// <summary>
/// A single log to read and the event IDs wanted from it. Filters with a blank name or no IDs are
/// ignored by GetEffectiveEventLogFilters.
/// </summary>
public sealed class EventLogFilterOptions
{
    public string LogName { get; set; } = "";
    public List<int> EventIds { get; set; } = [];
}
