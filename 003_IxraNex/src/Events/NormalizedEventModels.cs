/*
 * Data shapes for normalized event ingestion: a batch carries host identity, the time period and
 * the events, and each event carries flattened common fields plus a bag of raw data fields.
 */
namespace IxraNex.Events;

public sealed class NormalizedEventBatchDto
{
    /// <summary>
    /// Defaults to "2.0" for the normalized event format.
    /// </summary>
    public string SchemaVersion { get; set; } = "2.0";
    public string AgentVersion { get; set; } = "";
    public string MachineGuid { get; set; } = "";
    public string Host { get; set; } = "";
    public string Organization { get; set; } = "";
    public string? HostGroup { get; set; }
    public string BatchId { get; set; } = "";
    public EventBatchPeriodDto Period { get; set; } = new();
    public int ExchangeIntervalSeconds { get; set; }
    public List<NormalizedSecurityEventDto> Events { get; set; } = [];
}

public sealed class EventBatchPeriodDto
{
    public string FromUtc { get; set; } = "";
    public string ToUtc { get; set; } = "";
}

public sealed class NormalizedSecurityEventDto
{
    /// <summary>
    /// Filled by BuildEventUid with machine, log name and either the record number, the hash or the
    /// time.
    /// </summary>
    public string EventUid { get; set; } = "";
    public string? EventHash { get; set; }
    public string LogName { get; set; } = "";
    public string ProviderName { get; set; } = "";
    public int EventId { get; set; }
    public long RecordId { get; set; }
    public string TimeCreatedUtc { get; set; } = "";
    public string TimeLocal { get; set; } = "";
    public string? Level { get; set; }
    /// <summary>
    /// Matches NormalizeType's fallback for unmapped event IDs.
    /// </summary>
    public string NormalizedType { get; set; } = "windows_event";
    /// <summary>
    /// The optional properties are left null when the source field is missing, blank or "-".
    /// </summary>
    public string? SubjectUser { get; set; }
    public string? TargetUser { get; set; }
    public string? IpAddress { get; set; }
    public string? IpPort { get; set; }
    public string? WorkstationName { get; set; }
    public string? LogonType { get; set; }
    public string? Status { get; set; }
    public string? SubStatus { get; set; }
    public string? AuthenticationPackageName { get; set; }
    public string? LogonProcessName { get; set; }
    public string? FailureReason { get; set; }
    public string? ProcessName { get; set; }
    public string? CallerProcessName { get; set; }
    public string? ServiceName { get; set; }
    public string? ImagePath { get; set; }
    public string? TaskName { get; set; }
    public string? Path { get; set; }
    public string? ScriptBlockSnippet { get; set; }
    /// <summary>
    /// Keys ignore case, so lookups such as "ServiceName" and "servicename" find the same entry.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
