/*
 * Reads the configured Windows event logs for a time range and turns each record into a flat event
 * DTO for ingestion. For each effective filter, Collect asks EventLogQueryHelper to walk the
 * matching records. Each record's XML is rendered, its data fields are pulled into a map, and
 * BuildEvent fills the DTO in stages: identity and time first, then shared account and network
 * fields, then fields that depend on the event ID. Each result goes straight to the caller's
 * callback, with nothing collected or returned. String fields are trimmed, "-" placeholders are
 * cleared, and copied raw values are capped at 4096 characters.
 */
using System.Diagnostics.Eventing.Reader;
using IxraNex.Configuration;
using IxraNex.Security;
using Microsoft.Extensions.Logging;

namespace IxraNex.Events;

public sealed class NormalizedEventCollector : INormalizedEventCollector
{
    /// <summary>
    /// Longest string stored in Fields; a longer value is cut so that, with the ellipsis, it is
    /// exactly this many characters.
    /// </summary>
    private const int MaxIngestFieldLength = 4096;
    private readonly ILogger<NormalizedEventCollector> _logger;

    public NormalizedEventCollector(ILogger<NormalizedEventCollector> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Cancellation is checked before each filter and before each record, so a stop request
    /// surfaces as OperationCanceledException from inside the helper's loop. exclusivePeriodStart
    /// is passed to the helper unchanged.
    /// </summary>
    public void Collect(
        AgentOptions options,
        string machineGuid,
        DateTime periodStartLocal,
        DateTime periodEndLocal,
        bool exclusivePeriodStart,
        Action<NormalizedSecurityEventDto> onEvent,
        CancellationToken cancellationToken)
    {
        foreach (var filter in options.GetEffectiveEventLogFilters())
        {
            cancellationToken.ThrowIfCancellationRequested();
            EventLogQueryHelper.ForEachEvent(
                filter.LogName,
                periodStartLocal,
                periodEndLocal,
                filter.EventIds,
                _logger,
                exclusivePeriodStart,
                evt =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // If rendering throws, the XML is empty, so the event gets no hash and its ID
                    // must come from the record number or the time.
                    var eventXml = Safe(() =>
                    {
                        return evt.ToXml();
                    }) ?? "";
                    var dm = EventLogQueryHelper.GetEventDataMap(eventXml);
                    onEvent(BuildEvent(machineGuid, filter.LogName, evt, dm, eventXml));
                });
        }
    }

    private static NormalizedSecurityEventDto BuildEvent(
        string machineGuid,
        string logName,
        EventRecord evt,
        Dictionary<string, string> dm,
        string eventXml)
    {
        // A record without a creation time is stamped with the current time. It is marked as UTC
        // so the ToLocalTime call below converts it.
        var timeCreated = evt.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow;
        timeCreated = DateTime.SpecifyKind(timeCreated, DateTimeKind.Utc);
        var localTime = timeCreated.ToLocalTime();
        // Seven fractional digits plus a literal Z, in invariant culture; this exact string is
        // also part of the event ID.
        var timeUtc = timeCreated.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture) + "Z";
        // A missing record number becomes 0, which BuildEventUid treats as absent.
        var recordId = evt.RecordId ?? 0L;
        var eventId = evt.Id;
        var eventHash = eventXml.Length > 0 ? Sha256Hex(eventXml) : "";
        var eventUid = BuildEventUid(machineGuid, logName, recordId, timeUtc, eventHash);

        var normalized = new NormalizedSecurityEventDto
        {
            EventUid = eventUid,
            EventHash = NullIfEmpty(eventHash),
            LogName = logName,
            ProviderName = Safe(() => evt.ProviderName) ?? "",
            EventId = eventId,
            RecordId = recordId,
            TimeCreatedUtc = timeUtc,
            TimeLocal = localTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            Level = Safe(() => evt.LevelDisplayName),
            NormalizedType = NormalizeType(eventId),
            Fields = NormalizeFields(dm),
        };

        ApplyCommonFields(normalized, dm);
        ApplyEventSpecificFields(normalized, eventId, dm);
        return normalized;
    }

    /// <summary>
    /// Each value is trimmed, "-" counts as empty, and empty values become null. Unlike Fields,
    /// these properties are not length-capped.
    /// </summary>
    private static void ApplyCommonFields(NormalizedSecurityEventDto e, Dictionary<string, string> dm)
    {
        e.SubjectUser = NullIfEmpty(EventLogQueryHelper.JoinDomainBackslashUser(dm, "SubjectDomainName", "SubjectUserName"));
        e.TargetUser = NullIfEmpty(EventLogQueryHelper.JoinDomainBackslashUser(dm, "TargetDomainName", "TargetUserName"));
        e.IpAddress = NullIfEmpty(GetNormalized(dm, "IpAddress"));
        e.IpPort = NullIfEmpty(GetNormalized(dm, "IpPort"));
        e.WorkstationName = NullIfEmpty(GetNormalized(dm, "WorkstationName"));
        e.LogonType = NullIfEmpty(GetNormalized(dm, "LogonType"));
        e.AuthenticationPackageName = NullIfEmpty(GetNormalized(dm, "AuthenticationPackageName"));
        e.LogonProcessName = NullIfEmpty(GetNormalized(dm, "LogonProcessName"));
        e.Status = NullIfEmpty(GetNormalized(dm, "Status"));
        e.SubStatus = NullIfEmpty(GetNormalized(dm, "SubStatus"));
        e.FailureReason = NullIfEmpty(GetNormalized(dm, "FailureReason"));
        e.ProcessName = NullIfEmpty(GetNormalized(dm, "ProcessName"));
        e.CallerProcessName = NullIfEmpty(GetNormalized(dm, "CallerProcessName"));
    }

    /// <summary>
    /// Only three IDs get extra handling; every other event keeps just the common fields and the
    /// raw Fields map.
    /// </summary>
    private static void ApplyEventSpecificFields(NormalizedSecurityEventDto e, int eventId, Dictionary<string, string> dm)
    {
        switch (eventId)
        {
            case 4698:
                e.TaskName = NullIfEmpty(GetNormalized(dm, "TaskName"));
                break;
            // These values are written into Fields, not into the ServiceName and ImagePath
            // properties.
            case 7045:
                EnsureField(e.Fields, dm, "ServiceName");
                EnsureField(e.Fields, dm, "ImagePath");
                break;
            // The Path property keeps the full value, while the copies in Fields are capped at
            // 4096 characters.
            case 4104:
                var path = GetNormalized(dm, "Path");
                e.Path = NullIfEmpty(path);
                var script = GetNormalized(dm, "ScriptBlockText");
                var snippet = TruncateForIngest(script, MaxIngestFieldLength);
                if (snippet.Length > 0)
                {
                    e.Fields["ScriptBlockText"] = snippet;
                }

                if (path.Length > 0)
                {
                    e.Fields["Path"] = TruncateForIngest(path, MaxIngestFieldLength);
                }

                break;
        }
    }

    /// <summary>
    /// Uses case-insensitive keys and drops values that are blank or "-", so an absent field and a
    /// placeholder look the same.
    /// </summary>
    private static Dictionary<string, string> NormalizeFields(Dictionary<string, string> dm)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in dm)
        {
            var value = TruncateForIngest(NormalizeJournalField(kvp.Value), MaxIngestFieldLength);
            if (value.Length > 0)
            {
                result[kvp.Key] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Unlisted IDs map to "windows_event", which is also the DTO's default type.
    /// </summary>
    private static string NormalizeType(int eventId)
    {
        return eventId switch
        {
            4625 => "failed_logon",
            4624 => "successful_logon",
            4672 => "privileged_logon",
            4720 => "user_created",
            4722 => "user_enabled",
            4728 => "member_added_security_group",
            4732 => "member_added_local_group",
            4740 => "account_locked",
            4648 => "explicit_credentials_logon",
            4698 => "scheduled_task_created",
            1102 => "audit_log_cleared",
            7045 => "service_installed",
            4104 => "powershell_script",
            _ => "windows_event",
        };
    }

    private static string GetNormalized(Dictionary<string, string> dm, string key)
    {
        return NormalizeJournalField(EventLogQueryHelper.GetDm(dm, key, ""));
    }

    private static void EnsureField(Dictionary<string, string> fields, Dictionary<string, string> dm, string key)
    {
        var value = TruncateForIngest(GetNormalized(dm, key), MaxIngestFieldLength);
        if (value.Length > 0)
        {
            fields[key] = value;
        }
    }

    /// <summary>
    /// Prefers the record number. Without one, it uses the XML hash, and failing that the time,
    /// which repeats only if the creation time itself was recorded. For example, record 812 in
    /// Security gives "{machine}:Security:812:{timeUtc}".
    /// </summary>
    private static string BuildEventUid(string machineGuid, string logName, long recordId, string timeUtc, string eventHash)
    {
        if (recordId > 0)
        {
            return $"{machineGuid}:{logName}:{recordId}:{timeUtc}";
        }

        if (!string.IsNullOrEmpty(eventHash))
        {
            return $"{machineGuid}:{logName}:hash:{eventHash}";
        }

        return $"{machineGuid}:{logName}:unknown:{timeUtc}";
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Sha256Hex(string text)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        var sb = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// For example, " - " becomes "" and "  admin " becomes "admin".
    /// </summary>
    private static string NormalizeJournalField(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var trimmed = value.Trim();
        return trimmed == "-" ? "" : trimmed;
    }

    /// <summary>
    /// For example, a 5000-character value with a limit of 4096 keeps 4095 characters and adds "…".
    /// A limit of 0 or 1 leaves no room for the ellipsis, so the cut is plain.
    /// </summary>
    private static string TruncateForIngest(string value, int maxLength)
    {
        if (value.Length <= maxLength)
        {
            return value;
        }

        if (maxLength <= 1)
        {
            return value[..maxLength];
        }

        return value[..(maxLength - 1)] + "…";
    }

    private static string? NullIfEmpty(string value)
    {
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Swallows any exception from the getter and returns the type's default, which is null for the
    /// reference types used here.
    /// </summary>
    private static T? Safe<T>(Func<T?> getter)
    {
        try
        {
            return getter();
        }
        catch
        {
            return default;
        }
    }
}
