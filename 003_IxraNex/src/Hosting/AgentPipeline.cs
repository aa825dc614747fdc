/*
 * Runs one agent cycle. It loads the API key from the override or the key store, reads the
 * registry machine GUID, and merges the server's agent config into a per-cycle copy of the
 * options. OTA may then take over the cycle; if not, it runs analysis and normalized event ingest,
 * then posts the health and metrics heartbeat. Ingest collects events through a callback into
 * fixed-size batches, writes them to the on-disk spool, advances the watermark, and then flushes
 * the spool oldest-pending-first. The two last-ingest fields persist across calls on the same
 * instance and feed the health payload, which is why health is posted after ingest.
 */
using System.Diagnostics;
using Microsoft.Extensions.Options;
using IxraNex.Configuration;
using IxraNex.Ingest;
using IxraNex.Platform;
using IxraNex.Ota;
using IxraNex.Secrets;

namespace IxraNex.Hosting;

/// <summary>
/// One instance is meant to be reused across cycles, because the last-ingest status lives in its
/// fields rather than in storage.
/// </summary>
public sealed class AgentPipeline
{
    private readonly Events.INormalizedEventCollector _eventCollector;
    private readonly EventIngestClient _eventIngest;
    private readonly AgentConfigClient _agentConfig;
    private readonly AgentHealthClient _healthClient;
    private readonly AgentMetricsClient _metricsClient;
    private readonly DpapiApiKeyStore _keyStore;
    private readonly IngestWatermarkStore _watermark;
    private readonly EventSpoolStore _eventSpool;
    private readonly HostMetricsStateStore _metricsState;
    private readonly Ota.AgentOtaCoordinator _ota;
    private readonly Analysis.AnalysisPipeline _analysis;
    private readonly IOptionsMonitor<AgentOptions> _optionsMonitor;
    private readonly ILogger<AgentPipeline> _logger;
    /// <summary>
    /// Set only after a flush that sends every pending batch with nothing dead-lettered; the health
    /// heartbeat reports it as an ISO UTC string.
    /// </summary>
    private DateTime? _lastSuccessfulIngestUtc;
    /// <summary>
    /// Cleared on full success and set to "auth failure", "dead-letter" or "spool pending"
    /// otherwise; a skipUpload run never touches it.
    /// </summary>
    private string? _lastIngestError;

    public AgentPipeline(
        Events.INormalizedEventCollector eventCollector,
        EventIngestClient eventIngest,
        AgentConfigClient agentConfig,
        AgentHealthClient healthClient,
        AgentMetricsClient metricsClient,
        DpapiApiKeyStore keyStore,
        IngestWatermarkStore watermark,
        EventSpoolStore eventSpool,
        HostMetricsStateStore metricsState,
        Ota.AgentOtaCoordinator ota,
        Analysis.AnalysisPipeline analysis,
        IOptionsMonitor<AgentOptions> optionsMonitor,
        ILogger<AgentPipeline> logger)
    {
        _eventCollector = eventCollector;
        _eventIngest = eventIngest;
        _agentConfig = agentConfig;
        _healthClient = healthClient;
        _metricsClient = metricsClient;
        _keyStore = keyStore;
        _watermark = watermark;
        _eventSpool = eventSpool;
        _metricsState = metricsState;
        _ota = ota;
        _analysis = analysis;
        _optionsMonitor = optionsMonitor;
        _logger = logger;
    }

    /// <summary>
    /// Exit codes: 3 means no usable key, 4 means no MachineGuid or event collection threw, 2 means
    /// no organization, 5 means ingest auth failure, 6 means spool, dead-letter or local-copy
    /// failure, and 0 means success or that OTA took over; otherwise the analysis code is returned.
    /// </summary>
    public async Task<int> RunOnceAsync(
        bool skipUpload,
        CancellationToken cancellationToken,
        string? apiKeyOverride = null,
        bool forceAnalysis = false)
    {
        // Read once so every step of the cycle sees the same baseline, even if the options monitor
        // reloads mid-cycle.
        var baseline = _optionsMonitor.CurrentValue;

        string? apiKey = apiKeyOverride;
        // A non-empty override wins; the store is consulted only when the override is null or
        // empty.
        if (string.IsNullOrEmpty(apiKey) && !_keyStore.TryLoadApiKey(out apiKey))
        {
            _logger.LogError("API-ключ не найден или не расшифрован. Выполните: LogSentinelAgent.exe --protect-key");
            return 3;
        }

        if (!WindowsMachineGuid.TryGetFromRegistry(out var machineGuid))
        {
            _logger.LogError("Не удалось прочитать MachineGuid из реестра (HKLM\\SOFTWARE\\Microsoft\\Cryptography).");
            TryWriteEventLog("MachineGuid недоступен из реестра.", EventLogEntryType.Error);
            return 4;
        }

        // A failed config fetch is not fatal: the cycle continues with an unmodified copy of the
        // baseline and a null config DTO.
        var (effective, configDto) = await ApplyRemoteConfigAsync(baseline, machineGuid, apiKey!, cancellationToken).ConfigureAwait(false);

        // When OTA reports that the updater was launched, the organization check, cleanup,
        // analysis and ingest are all skipped, but the heartbeat is still posted unless uploads
        // are disabled.
        if (await _ota.TryRunOtaAsync(effective, configDto, machineGuid, apiKey!, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogInformation("OTA: updater запущен, ingest текущего цикла пропущен.");
            if (!skipUpload)
            {
                await PostHealthAndMetricsAsync(effective, machineGuid, apiKey!, cancellationToken).ConfigureAwait(false);
            }
            return 0;
        }

        // Checked after the remote config step so a server-supplied organization name can replace
        // an empty or "CHANGE_ME" local value in the same cycle.
        var org = effective.OrganizationName?.Trim() ?? "";
        if (string.IsNullOrEmpty(org) || org.Equals("CHANGE_ME", StringComparison.Ordinal))
        {
            _logger.LogError("Укажите Agent:OrganizationName в appsettings или appsettings.Local.json (или задайте имя в кабинете и дождитесь pull).");
            return 2;
        }

        // Runs before anything writes new local files this cycle, so freshly saved batch copies
        // are not counted against the retention and size limits.
        CleanupLocalStorage(effective);

        var exit = 0;
        if (effective.EnableAnalysisReports)
        {
            // Disabling uploads also forces analysis, so a local dry run always produces an
            // analysis result whether or not it is due.
            exit = await _analysis.RunIfDueAsync(
                effective, org, machineGuid, apiKey!, skipUpload, forceAnalysis || skipUpload,
                configDto?.ConfigRevision, cancellationToken).ConfigureAwait(false);
        }

        if (effective.EnableV2EventIngest)
        {
            _logger.LogInformation("Режим ingest: v2 нормализованные события ({Path}).", effective.GetEventIngestUri());
            var v2 = await RunNormalizedEventsAsync(effective, org, machineGuid, apiKey!, skipUpload, cancellationToken)
                .ConfigureAwait(false);
            // The analysis exit code takes precedence; the ingest code is used only when analysis
            // returned 0 or was disabled.
            if (exit == 0)
            {
                exit = v2;
            }
        }
        else
        {
            _logger.LogInformation("v2 event ingest выключен (EnableV2EventIngest=false); анализ на хосте.");
        }

        if (!skipUpload)
        {
            await PostHealthAndMetricsAsync(effective, machineGuid, apiKey!, cancellationToken).ConfigureAwait(false);
        }

        return exit;
    }

    private async Task PostHealthAndMetricsAsync(
        AgentOptions effective,
        string machineGuid,
        string apiKey,
        CancellationToken cancellationToken)
    {
        // Trimmed once and shared by the health and metrics posts; a null group becomes an empty
        // string.
        var hostGroup = effective.HostGroup?.Trim() ?? "";
        if (effective.EnableHealthHeartbeat)
        {
            // UptimeSec comes from Environment.TickCount64, which counts milliseconds since system
            // start, so it is machine uptime rather than process uptime.
            var health = new AgentHealthPayload
            {
                Host = Environment.MachineName,
                AgentVersion = AgentVersionInfo.Informational,
                ServiceStatus = "running",
                UptimeSec = Environment.TickCount64 / 1000,
                LastIngestAtUtc = _lastSuccessfulIngestUtc?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                LastIngestError = TruncateStatus(_lastIngestError, 500),
                SpoolPendingBatches = _eventSpool.CountPending(),
                OtaStatus = "idle",
                NetworkAddresses = HostNetworkAddressCollector.Collect().ToList()
            };
            await _healthClient.PostAsync(machineGuid, hostGroup, apiKey, health, cancellationToken).ConfigureAwait(false);
        }

        // MarkSent is called only after a successful post, so a failed metrics send is retried on
        // the next cycle that finds the state due.
        if (effective.EnableHostMetrics && _metricsState.IsDue())
        {
            var metrics = HostMetricsCollector.Collect(effective);
            var metricsSent = await _metricsClient.PostAsync(machineGuid, hostGroup, apiKey, metrics, cancellationToken).ConfigureAwait(false);
            if (metricsSent)
            {
                _metricsState.MarkSent();
            }
        }
    }

    /// <summary>
    /// Returns null for null or empty input; a 600-character error with max 500 yields its first
    /// 500 characters.
    /// </summary>
    private static string? TruncateStatus(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        return s.Length <= max ? s : s[..max];
    }

    private async Task<int> RunNormalizedEventsAsync(
        AgentOptions effective,
        string org,
        string machineGuid,
        string apiKey,
        bool skipUpload,
        CancellationToken cancellationToken)
    {
        // Log names are de-duplicated case-insensitively. The same list is used both to read and
        // to save the watermark, so changing the configured logs changes which watermark is found.
        var logNames = effective.GetEffectiveEventLogFilters()
            .Select(f => f.LogName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The resolver always returns false for the single-time flag.
        var (startLocal, endLocal, singleTimeLocal) = ResolveEventCollectionWindow(effective, logNames);

        // A configured limit of 0 or less is raised to 1, which puts every event in its own batch.
        var batchSize = Math.Max(1, effective.EventBatchMaxEvents);
        var current = CreateEventBatch(effective, org, machineGuid, startLocal, endLocal);
        var totalEvents = 0;
        var spooledBatches = 0;
        // The in-memory list exists only when uploads are skipped; otherwise it stays null and
        // full batches go straight to the spool.
        var batches = skipUpload ? new List<Events.NormalizedEventBatchDto>() : null;

        // Counts the batch, writes it to the spool and only warns when the spooled file exceeds
        // EventBatchMaxBytes; the oversized file stays queued.
        async Task SpoolBatchAsync(Events.NormalizedEventBatchDto batch)
        {
            spooledBatches++;
            var path = await _eventSpool.EnqueueAsync(batch, cancellationToken).ConfigureAwait(false);
            var size = new FileInfo(path).Length;
            if (effective.EventBatchMaxBytes > 0 && size > effective.EventBatchMaxBytes)
            {
                _logger.LogWarning(
                    "Event batch {BatchId} превышает EventBatchMaxBytes: {Bytes} > {MaxBytes}.",
                    batch.BatchId,
                    size,
                    effective.EventBatchMaxBytes);
            }
        }

        // Spool cleanup runs only on upload cycles, so a dry run leaves spool contents untouched.
        if (!skipUpload)
        {
            _eventSpool.Cleanup(effective);
        }

        try
        {
            // The callback is synchronous, so a spool write for a full batch is completed by
            // blocking on its task before the next event is accepted.
            _eventCollector.Collect(effective, machineGuid, startLocal, endLocal, singleTimeLocal, evt =>
            {
                current.Events.Add(evt);
                totalEvents++;
                // With batchSize 500, the 500th event closes the batch and a new one is started
                // with a fresh BatchId and the same period.
                if (current.Events.Count < batchSize)
                {
                    return;
                }

                if (batches is not null)
                {
                    batches.Add(current);
                }
                else if (!skipUpload)
                {
                    SpoolBatchAsync(current).GetAwaiter().GetResult();
                }

                current = CreateEventBatch(effective, org, machineGuid, startLocal, endLocal);
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            // Batches already spooled before the exception stay on disk, but the watermark is not
            // advanced, so the next cycle re-collects this window.
            _logger.LogError(ex, "Ошибка сбора нормализованных событий.");
            TryWriteEventLog(ex.Message, EventLogEntryType.Error);
            return 4;
        }

        // Flushes the final partial batch; an empty remainder is dropped, so zero collected events
        // produce zero batches.
        if (current.Events.Count > 0)
        {
            if (batches is not null)
            {
                batches.Add(current);
            }
            else if (!skipUpload)
            {
                await SpoolBatchAsync(current).ConfigureAwait(false);
            }
        }

        // On dry runs there is no watermark update and no spool flush; the result is 0 unless
        // writing the local copies fails with 6.
        if (skipUpload)
        {
            if (effective.SaveLocalReportCopy && batches is { Count: > 0 })
            {
                try
                {
                    await SaveEventBatchCopiesAsync(effective, batches, cancellationToken).ConfigureAwait(false);
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.LogError(ex, "Не удалось сохранить events_batch в {Dir}. Запустите --once от имени администратора или включите службу.", effective.ResolveLogDirectory());
                    return 6;
                }
                catch (IOException ex)
                {
                    _logger.LogError(ex, "Не удалось сохранить events_batch в {Dir}.", effective.ResolveLogDirectory());
                    return 6;
                }
            }

            _logger.LogInformation(
                "Event ingest пропущен (--no-upload). Событий собрано: {Count}, batch: {BatchCount}. Watermark не обновляется.",
                totalEvents,
                batches?.Count ?? 0);
            return 0;
        }

        // The watermark advances to the possibly capped window end once events are durable in the
        // spool, before any network send. A failed send therefore does not cause re-collection,
        // and a failure to save only logs a warning.
        if (effective.UseIngestWatermark)
        {
            try
            {
                _watermark.SaveEventIngestPeriodEndUtc(endLocal.ToUniversalTime(), logNames);
            }
            catch (Exception wmEx)
            {
                _logger.LogWarning(wmEx, "Не удалось сохранить event watermark после локального spool.");
            }
        }

        // The flush covers the whole spool, including batches left pending by earlier cycles, so
        // the sent count can exceed the number of batches created this cycle.
        var flush = await FlushEventSpoolAsync(apiKey, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Нормализованные события: собрано {EventCount}, batch создано {BatchCount}, отправлено {SentCount}, dead-letter {DeadLettered}.",
            totalEvents,
            spooledBatches,
            flush.Sent,
            flush.DeadLettered);

        if (flush.AuthFailure)
        {
            _lastIngestError = "auth failure";
            return 5;
        }

        // Success requires that the loop drained the spool; any early stop falls through to code
        // 6.
        if (flush.Ok && flush.DeadLettered == 0)
        {
            _lastSuccessfulIngestUtc = DateTime.UtcNow;
            _lastIngestError = null;
            return 0;
        }

        _lastIngestError = flush.DeadLettered > 0 ? "dead-letter" : "spool pending";
        return 6;
    }

    private Events.NormalizedEventBatchDto CreateEventBatch(
        AgentOptions effective,
        string org,
        string machineGuid,
        DateTime startLocal,
        DateTime endLocal)
    {
        // All batches from one cycle share the same period and differ only in their events and
        // BatchId, which is a GUID in "N" format: 32 hex digits with no hyphens.
        return new Events.NormalizedEventBatchDto
        {
            AgentVersion = AgentVersionInfo.Informational,
            MachineGuid = machineGuid,
            Host = Environment.MachineName,
            Organization = org,
            HostGroup = NormalizeHostGroup(effective.HostGroup),
            ExchangeIntervalSeconds = ExchangeIntervalSecondsForIngest(effective.CollectionInterval),
            BatchId = Guid.NewGuid().ToString("N"),
            Period = new Events.EventBatchPeriodDto
            {
                FromUtc = ToUtcWire(startLocal),
                ToUtc = ToUtcWire(endLocal)
            }
        };
    }

    /// <summary>
    /// Files are written without a BOM and named to match the events_batch_*.json pattern, so the
    /// retention and size limits later apply to them.
    /// </summary>
    private async Task SaveEventBatchCopiesAsync(
        AgentOptions effective,
        IEnumerable<Events.NormalizedEventBatchDto> batches,
        CancellationToken cancellationToken)
    {
        var logDir = effective.ResolveLogDirectory();
        Directory.CreateDirectory(logDir);
        foreach (var batch in batches)
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The timestamp only has one-second resolution, so the BatchId in the name is what
            // keeps several files from the same second distinct.
            var file = Path.Combine(logDir, $"events_batch_{Environment.MachineName}_{stamp}_{batch.BatchId}.json");
            var json = _eventIngest.SerializeBatch(batch);
            await File.WriteAllTextAsync(file, json, new System.Text.UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Локальная копия event batch: {File}", file);
        }
    }

    /// <summary>
    /// DeadLettered is either 0 or 1, because the flush stops at the first batch it moves to
    /// dead-letter.
    /// </summary>
    private readonly record struct EventSpoolFlushResult(
        bool Ok,
        bool AuthFailure,
        int Sent,
        int DeadLettered);

    /// <summary>
    /// Sends pending items in the order the spool enumerates them and stops at the first failure,
    /// so later items wait for a later cycle. Successfully sent items are deleted one by one, which
    /// means a mid-run stop never resends them.
    /// </summary>
    private async Task<EventSpoolFlushResult> FlushEventSpoolAsync(string apiKey, CancellationToken cancellationToken)
    {
        var sent = 0;
        foreach (var item in _eventSpool.EnumeratePending())
        {
            var json = await _eventSpool.ReadJsonAsync(item, cancellationToken).ConfigureAwait(false);
            var outcome = await _eventIngest.SendBatchJsonAsync(json, apiKey, cancellationToken).ConfigureAwait(false);
            if (outcome.Ok)
            {
                _eventSpool.Delete(item);
                sent++;
                continue;
            }

            if (outcome.IsAuthFailure)
            {
                TryWriteEventLog($"Event ingest auth failure: {outcome.Status}", EventLogEntryType.Error);
                // On an auth failure the failing batch and everything after it stay pending, and
                // the cycle reports exit 5.
                return new EventSpoolFlushResult(false, true, sent, 0);
            }

            if (outcome.IsValidationFailure)
            {
                _logger.LogError("Event ingest validation failed for {Path}: {Error}", item.Path, outcome.Error);
                TryWriteEventLog($"Event ingest validation failed: {outcome.Error}", EventLogEntryType.Error);
                // Only a validation failure removes the batch from the queue without sending it; a
                // missing error text becomes "validation failed".
                _eventSpool.MoveToDeadLetter(item, outcome.Error ?? "validation failed");
                return new EventSpoolFlushResult(false, false, sent, 1);
            }

            _logger.LogWarning(
                "Event ingest не удался для {Path}: {Error}. Остаток spool будет отправлен позже.",
                item.Path,
                outcome.Error);
            // On any other failure, such as a transient error, the item stays pending for retry.
            return new EventSpoolFlushResult(false, false, sent, 0);
        }

        return new EventSpoolFlushResult(true, false, sent, 0);
    }

    /// <summary>
    /// Example with local time equal to UTC: a watermark at 10:00, a 5-minute overlap, now 12:00
    /// and EventMaxWindowHours 1 give a window from 09:55 to 10:55. The remaining events are
    /// collected by later cycles as the watermark moves forward.
    /// </summary>
    private (DateTime StartLocal, DateTime EndLocal, bool SingleTimeLocal) ResolveEventCollectionWindow(
        AgentOptions opts,
        IReadOnlyCollection<string> logNames)
    {
        // The window is computed in local time; ToUtcWire converts it to UTC when it is written
        // into each batch.
        var endLocal = DateTime.Now;

        if (!opts.UseIngestWatermark)
        {
            // Without a watermark, every run re-reads the last EventInitialLookbackHours, which is
            // at least 1 hour.
            var initialStartLocal = endLocal.AddHours(-Math.Max(1, opts.EventInitialLookbackHours));
            return (initialStartLocal, endLocal, false);
        }

        var watermarkUtc = _watermark.TryReadEventIngestPeriodEndUtc(logNames);
        DateTime startLocal;
        if (watermarkUtc is null)
        {
            startLocal = endLocal.AddHours(-Math.Max(1, opts.EventInitialLookbackHours));
            _logger.LogInformation(
                "Event watermark: первый запуск, окно {Hours} ч.",
                Math.Max(1, opts.EventInitialLookbackHours));
        }
        else
        {
            // Values that are not UTC-kinded are converted with ToUniversalTime, which treats
            // Unspecified values as local time.
            var fromUtc = watermarkUtc.Value.Kind == DateTimeKind.Utc
                ? watermarkUtc.Value
                : watermarkUtc.Value.ToUniversalTime();
            startLocal = fromUtc.ToLocalTime();
            if (opts.WatermarkOverlap > TimeSpan.Zero)
            {
                startLocal = startLocal.Subtract(opts.WatermarkOverlap);
            }

            _logger.LogInformation(
                "Event watermark: продолжение с overlap, старт {Start}, конец-кандидат {End}.",
                startLocal,
                endLocal);
        }

        // Caps how far back a stale watermark can reach. With a 24-hour cap and a three-day-old
        // watermark, collection starts 24 hours before now, and the older events are never
        // collected.
        var maxLookbackHours = opts.WatermarkMaxLookbackHours;
        if (maxLookbackHours > 0)
        {
            var floor = endLocal.AddHours(-maxLookbackHours);
            if (startLocal < floor)
            {
                startLocal = floor;
            }
        }

        var collectionEndLocal = endLocal;
        var maxWindowHours = opts.EventMaxWindowHours;
        if (maxWindowHours > 0)
        {
            var cap = startLocal.AddHours(maxWindowHours);
            if (collectionEndLocal > cap)
            {
                collectionEndLocal = cap;
            }
        }

        // Guards against an empty or inverted window, such as a watermark in the future. With a
        // 15-minute CollectionInterval, the start becomes 15 minutes before the end; the minimum
        // is 1 minute.
        if (startLocal >= collectionEndLocal)
        {
            startLocal = collectionEndLocal.AddMinutes(-Math.Max(1, (int)Math.Ceiling(opts.CollectionInterval.TotalMinutes)));
        }

        return (startLocal, collectionEndLocal, false);
    }

    /// <summary>
    /// Only events_batch_*.json files in the log directory are considered. Any failure is logged at
    /// debug level and never stops the cycle.
    /// </summary>
    private void CleanupLocalStorage(AgentOptions options)
    {
        try
        {
            var dir = options.ResolveLogDirectory();
            if (!Directory.Exists(dir))
            {
                return;
            }

            CleanupFilesByRetention(dir, "events_batch_*.json", options.LocalRetentionDays);
            EnforceLocalStorageLimit(dir, options.MaxLocalStorageBytes);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Локальная очистка файлов отчётов не выполнена.");
        }
    }

    /// <summary>
    /// Age is judged by last write time in UTC, and a retention of zero or less turns this off.
    /// </summary>
    private void CleanupFilesByRetention(string dir, string pattern, int retentionDays)
    {
        if (retentionDays <= 0)
        {
            return;
        }

        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var path in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
        {
            try
            {
                var info = new FileInfo(path);
                if (info.LastWriteTimeUtc < cutoff)
                {
                    info.Delete();
                    _logger.LogInformation("Удалён старый локальный файл: {File}", path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Не удалось удалить старый локальный файл: {File}", path);
            }
        }
    }

    /// <summary>
    /// Deletes the oldest files by creation time until the total size fits. For example, with a 10
    /// MB limit and three 4 MB files, only the oldest is removed, leaving 8 MB.
    /// </summary>
    private void EnforceLocalStorageLimit(string dir, long maxBytes)
    {
        if (maxBytes <= 0)
        {
            return;
        }

        var files = Directory.EnumerateFiles(dir, "events_batch_*.json", SearchOption.TopDirectoryOnly)
            .Select(p =>
            {
                try
                {
                    return new FileInfo(p);
                }
                catch
                {
                    // Files that vanish or cannot be inspected are dropped from the list rather
                    // than failing the whole pass.
                    return null;
                }
            })
            .Where(f => f is not null)
            .Cast<FileInfo>()
            .OrderBy(f => f.CreationTimeUtc)
            .ToList();

        var currentSize = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (currentSize <= maxBytes)
            {
                break;
            }

            try
            {
                var size = file.Length;
                file.Delete();
                currentSize -= size;
                _logger.LogWarning("MaxLocalStorageBytes: удалён старый локальный файл {File}", file.FullName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "MaxLocalStorageBytes: не удалось удалить {File}", file.FullName);
            }
        }
    }

    /// <summary>
    /// Produces seven fractional digits and a trailing Z using invariant culture; Unspecified
    /// values are treated as local before conversion.
    /// </summary>
    private static string ToUtcWire(DateTime value) =>
        (value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime()).ToString(
            "yyyy-MM-ddTHH:mm:ss.fffffff",
            System.Globalization.CultureInfo.InvariantCulture) + "Z";

    /// <summary>Подтягивает organization, hostGroup и interval с сервера для текущего цикла (и сохраняет в appsettings.Local.json).</summary>
    private async Task<(AgentOptions Effective, AgentConfigResponseDto? ConfigDto)> ApplyRemoteConfigAsync(
        AgentOptions baseline,
        string machineGuid,
        string apiKey,
        CancellationToken cancellationToken)
    {
        // Works on a clone, so server overrides affect only this cycle's effective options and
        // never the monitor's current value.
        var effective = AgentOptions.Clone(baseline);
        var hostGroup = effective.HostGroup?.Trim() ?? "";
        var fetch = await _agentConfig.FetchAsync(machineGuid, hostGroup, apiKey, cancellationToken).ConfigureAwait(false);
        if (fetch.Kind != AgentConfigFetchResult.ResultKind.Success || fetch.Payload is null)
        {
            return (effective, null);
        }

        var dto = fetch.Payload;

        if (dto.ConfigRevision.HasValue)
        {
            _logger.LogInformation("С сервера получен configRevision={Revision}.", dto.ConfigRevision.Value);
        }

        // The collection profile is applied whenever a payload arrives, regardless of whether the
        // merge below finds anything new.
        ApplyCollectionProfile(dto, effective);

        // When the merge reports no changes, only the payload's organization name is applied to
        // the effective options. When it does report changes, the organization comes solely from
        // the delta.
        if (!Configuration.AppsettingsLocalAgentMerger.TryMerge(AppContext.BaseDirectory, dto, _logger, out var delta))
        {
            _logger.LogDebug("Ответ agent/config не содержит новых значений organization, hostGroup или exchangeIntervalSeconds.");
            ApplyServerOrganizationNameFromPayload(dto, effective);
            return (effective, dto);
        }

        if (delta.HasOrganization)
        {
            effective.OrganizationName = delta.OrganizationName!;
        }

        if (delta.HasHostGroup)
        {
            effective.HostGroup = delta.HostGroup!;
        }

        if (delta.HasCollectionInterval)
        {
            effective.CollectionInterval = delta.CollectionInterval;
        }

        _logger.LogInformation(
            "Локальная конфигурация обновлена (appsettings.Local.json): {Fields}.",
            DescribeAppliedFields(delta));
        return (effective, dto);
    }

    /// <summary>
    /// An absent profile leaves everything as configured. A present profile always overwrites the
    /// run-now token, and a null token becomes an empty string.
    /// </summary>
    private static void ApplyCollectionProfile(AgentConfigResponseDto dto, AgentOptions effective)
    {
        var profile = dto.CollectionProfile;
        if (profile is null)
        {
            return;
        }

        if (profile.ScheduleTimesPerDay is { } timesPerDay)
        {
            // The schedule count is clamped to the range 1 to 4: a server value of 6 becomes 4,
            // and 0 becomes 1.
            effective.ScheduleTimesPerDay = Math.Clamp(timesPerDay, 1, 4);
        }

        if (!string.IsNullOrWhiteSpace(profile.ScheduleTime))
        {
            effective.ScheduleTime = profile.ScheduleTime.Trim();
        }

        if (!string.IsNullOrWhiteSpace(profile.LlmProvider))
        {
            effective.LlmProvider = profile.LlmProvider.Trim().ToLowerInvariant();
        }

        // A non-null but empty model name is still applied, so the server can clear the model;
        // only null leaves the configured value.
        if (profile.LlmModel is not null)
        {
            effective.LlmModel = profile.LlmModel.Trim();
        }

        // An empty list keeps the configured modules, but a list holding only blank entries
        // replaces them with an empty list.
        if (profile.EnabledModules is { Count: > 0 })
        {
            effective.AnalysisEnabledModules = profile.EnabledModules
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToList();
        }

        effective.AnalysisRunNowToken = (profile.RunNowToken ?? "").Trim();
    }

    private static void ApplyServerOrganizationNameFromPayload(AgentConfigResponseDto dto, AgentOptions effective)
    {
        if (string.IsNullOrWhiteSpace(dto.OrganizationName))
        {
            return;
        }

        // The name is trimmed and cut to 1024 characters before it replaces the local value.
        var trimmed = dto.OrganizationName.Trim();
        const int maxLen = 1024;
        if (trimmed.Length > maxLen)
        {
            trimmed = trimmed[..maxLen];
        }

        effective.OrganizationName = trimmed;
    }

    /// <summary>
    /// Rounded to whole seconds and clamped to the range 60 to 604800: a 30-second interval reports
    /// 60, and 15 minutes reports 900.
    /// </summary>
    private static int ExchangeIntervalSecondsForIngest(TimeSpan collectionInterval)
    {
        var seconds = (int)Math.Round(collectionInterval.TotalSeconds);
        return Math.Clamp(seconds, 60, 604_800);
    }

    private static string DescribeAppliedFields(AppsettingsLocalAgentMerger.Delta delta)
    {
        var parts = new List<string>(3);
        if (delta.HasOrganization)
        {
            parts.Add("OrganizationName");
        }

        if (delta.HasHostGroup)
        {
            parts.Add("HostGroup");
        }

        if (delta.HasCollectionInterval)
        {
            parts.Add("CollectionInterval");
        }

        // The dash is returned when the delta flags no fields.
        return parts.Count > 0 ? string.Join(", ", parts) : "—";
    }

    /// <summary>Обрезает пробелы и ограничивает длину 255 символами.</summary>
    private static string? NormalizeHostGroup(string? raw)
    {
        // Whitespace-only and null values both become null, so the batch omits the group rather
        // than sending blanks.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var t = raw.Trim();

        if (t.Length == 0)
        {
            return null;
        }

        return t.Length <= 255 ? t : t[..255];
    }

    /// <summary>
    /// Reads the monitor's current options rather than the per-cycle effective copy, so server
    /// config does not control Windows event logging. It uses source "LogSentinelAgent" with event
    /// ID 1000, and any failure is only logged at debug level.
    /// </summary>
    private void TryWriteEventLog(string message, EventLogEntryType type)
    {
        if (!_optionsMonitor.CurrentValue.WriteWindowsEventLog)
        {
            return;
        }

        try
        {
            if (!EventLog.SourceExists("LogSentinelAgent"))
            {
                EventLog.CreateEventSource("LogSentinelAgent", "Application");
            }

            EventLog.WriteEntry("LogSentinelAgent", message, type, 1000);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось записать в журнал Windows.");
        }
    }
}
