/*
 * Keeps event batches as JSON files in a spool folder so that they survive failed sends.
 * EnqueueAsync serializes a batch through the ingest client into a file whose name starts with a
 * timestamp. EnumeratePending yields the root files in name order, which is write order; callers
 * read each one with ReadJsonAsync, then call Delete or MoveToDeadLetter. Cleanup trims the root
 * and the dead-letter subfolder by age and by total size. Paths are resolved from the current
 * options on each call, so a changed spool directory applies to the next call.
 */
using System.IO;
using System.Linq;
using System.Text;
using IxraNex.Configuration;
using IxraNex.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IxraNex.Ingest;

namespace IxraNex.Hosting;

/// <summary>
/// Локальный spool (спулинг): события не теряются при отказе ingest API.
/// </summary>
public sealed class EventSpoolStore
{
    /// <summary>
    /// Only SerializeBatch is used here, to produce the file contents.
    /// </summary>
    private readonly EventIngestClient _serializer;
    private readonly IOptionsMonitor<AgentOptions> _options;
    private readonly ILogger<EventSpoolStore> _logger;

    public EventSpoolStore(
        EventIngestClient serializer,
        IOptionsMonitor<AgentOptions> options,
        ILogger<EventSpoolStore> logger)
    {
        _serializer = serializer;
        _options = options;
        _logger = logger;
    }

    /// <summary>Путь к записанному файлу spool (для retry-child по одному batch).</summary>
    public async Task<string> EnqueueAsync(NormalizedEventBatchDto batch, CancellationToken cancellationToken)
    {
        var opts = _options.CurrentValue;
        var spoolDir = opts.ResolveSpoolDirectory();
        Directory.CreateDirectory(spoolDir);

        var payload = _serializer.SerializeBatch(batch);

        // The UTC stamp down to 100 ns comes first, so ordinal name order matches write order. The
        // sanitized batch id keeps names apart within the same tick.
        var fileName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff");
        var safeBatchPart = SanitizeFilePart(batch.BatchId);
        var filePath = Path.Combine(spoolDir, $"{fileName}_{safeBatchPart}.json");

        // Written as UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(filePath, payload, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        return filePath;
    }

    /// <summary>Количество pending batch в корне spool (без dead-letter).</summary>
    public int CountPending()
    {
        var spoolDir = _options.CurrentValue.ResolveSpoolDirectory();
        if (!Directory.Exists(spoolDir))
        {
            return 0;
        }

        // Counts only top-level *.json files, so nothing in dead-letter is included.
        return Directory.EnumerateFiles(spoolDir, "*.json", SearchOption.TopDirectoryOnly).Count();
    }

    public IEnumerable<EventSpoolItem> EnumeratePending()
    {
        var spoolDir = _options.CurrentValue.ResolveSpoolDirectory();
        if (!Directory.Exists(spoolDir))
        {
            yield break;
        }

        // Sorting by name delivers the oldest batch first, because every name starts with the
        // yyyyMMdd_HHmmss_fffffff stamp. The sorted list is fixed once enumeration starts, so
        // files added later are picked up on the next call.
        foreach (var filePath in Directory.EnumerateFiles(spoolDir, "*.json", SearchOption.TopDirectoryOnly)
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // A path that cannot be wrapped in a FileInfo is skipped instead of ending the
            // enumeration.
            FileInfo info;
            try
            {
                info = new FileInfo(filePath);
            }
            catch
            {
                continue;
            }

            yield return new EventSpoolItem(filePath, info.Length);
        }
    }

    public async Task<string> ReadJsonAsync(EventSpoolItem item, CancellationToken cancellationToken)
    {
        var payload = await File.ReadAllTextAsync(item.Path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    /// <summary>
    /// A failed delete is only logged; the file stays and is enumerated again.
    /// </summary>
    public void Delete(EventSpoolItem item)
    {
        try
        {
            File.Delete(item.Path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось удалить batch из spool: {Path}", item.Path);
        }
    }

    /// <summary>
    /// Перенос повреждённого JSON spool в подкаталог dead-letter — иначе запись зацикливается в отправке на каждом лупе.
    /// </summary>
    public void MoveToDeadLetter(EventSpoolItem item, string reason)
    {
        try
        {
            var opts = _options.CurrentValue;
            var root = opts.ResolveSpoolDirectory();
            var deadDir = Path.Combine(root, "dead-letter");
            Directory.CreateDirectory(deadDir);

            var fileName = Path.GetFileName(item.Path);
            var destination = Path.Combine(deadDir, fileName);
            // On a name clash in dead-letter, a UTC stamp is added to the stem, e.g. a.json
            // becomes a_<yyyyMMddHHmmssfffffff>.json.
            if (File.Exists(destination))
            {
                var stem = Path.GetFileNameWithoutExtension(item.Path);
                var ext = Path.GetExtension(item.Path);
                destination = Path.Combine(deadDir, $"{stem}_{DateTime.UtcNow:yyyyMMddHHmmssfffffff}{ext}");
            }

            File.Move(item.Path, destination);
            // The reason is stored beside the moved file as <name>.reason.txt. Cleanup expires
            // these files through the *.reason.txt pattern.
            var reasonPath = destination + ".reason.txt";
            File.WriteAllText(reasonPath, reason, new UTF8Encoding(false));
            _logger.LogError("Batch перенесён в dead-letter: {Path}", destination);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось перенести batch в dead-letter: {Path}", item.Path);
        }
    }

    /// <summary>Удаление spool по TTL и по общему размеру (в т.ч. подкаталог dead-letter).</summary>
    public void Cleanup(AgentOptions options)
    {
        var root = options.ResolveSpoolDirectory();
        if (!Directory.Exists(root))
        {
            return;
        }

        Directory.CreateDirectory(root);
        // Age pruning runs before the size limit, so the size check only counts files that passed
        // the TTL.
        DeleteExpired(root, options.SpoolRetentionDays);
        EnforceSizeLimit(root, options.MaxSpoolBytes);

        var deadLetterDir = Path.Combine(root, "dead-letter");
        if (!Directory.Exists(deadLetterDir))
        {
            return;
        }

        DeleteExpired(deadLetterDir, options.SpoolRetentionDays, "*.json");
        DeleteExpired(deadLetterDir, options.SpoolRetentionDays, "*.reason.txt");
        // The dead-letter folder gets its own budget equal to MaxSpoolBytes, separate from the
        // root's budget.
        EnforceSizeLimit(deadLetterDir, options.MaxSpoolBytes);
    }

    /// <summary>
    /// A retention of zero or less turns age pruning off. Age comes from LastWriteTimeUtc: with 7
    /// days, a file last written 8 days ago is deleted. Errors on a single file are logged at Debug
    /// level and skipped.
    /// </summary>
    private void DeleteExpired(string dir, int retentionDays, string pattern = "*.json")
    {
        if (retentionDays <= 0)
        {
            return;
        }

        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var filePath in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
        {
            try
            {
                var info = new FileInfo(filePath);
                if (info.LastWriteTimeUtc < cutoff)
                {
                    info.Delete();
                    _logger.LogWarning("Spool TTL: удалён старый batch {File}", filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Spool TTL: не удалось обработать {File}", filePath);
            }
        }
    }

    /// <summary>
    /// Deletes the oldest-created *.json files first until their total is at or below maxBytes; a
    /// limit of zero or less turns this off. Example: files of 40, 30 and 50 bytes with a limit of
    /// 70 total 120, so the 40 and 30 byte files are deleted and 50 remain. A failed delete leaves
    /// the total unchanged, and the loop moves on to the next file.
    /// </summary>
    private void EnforceSizeLimit(string dir, long maxBytes)
    {
        if (maxBytes <= 0)
        {
            return;
        }

        var files = Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly)
            .Select(p =>
            {
                try
                {
                    return new FileInfo(p);
                }
                catch
                {
                    return null!;
                }
            })
            .Where(f => f is not null)
            .OrderBy(f => f.CreationTimeUtc)
            .ToList();

        var total = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (total <= maxBytes)
            {
                break;
            }

            try
            {
                var size = file.Length;
                file.Delete();
                total -= size;
                _logger.LogWarning("Spool limit: удалён старый batch {File}", file.FullName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Spool limit: не удалось удалить {File}", file.FullName);
            }
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' and cuts the result to 80
    /// characters.
    /// </summary>
    private static string SanitizeFilePart(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        var sanitized = new string(chars);
        if (sanitized.Length > 80)
        {
            return sanitized[..80];
        }

        return sanitized;
    }
}

/// <summary>
/// Holds the path and the size taken when the file was enumerated.
/// </summary>
public readonly record struct EventSpoolItem(string Path, long Length);
