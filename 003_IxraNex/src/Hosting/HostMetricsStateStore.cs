/*
 * Tracks when host metrics were last sent by keeping a UTC timestamp in a small camelCase JSON
 * file. IsDue compares that timestamp with the configured interval, and MarkSent rewrites it with
 * the current time.
 */
using System.Text.Json;
using System.IO;
using IxraNex.Configuration;
using Microsoft.Extensions.Options;

namespace IxraNex.Hosting;

public sealed class HostMetricsStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly IOptionsMonitor<AgentOptions> _options;

    public HostMetricsStateStore(IOptionsMonitor<AgentOptions> options)
    {
        _options = options;
    }

    public bool IsDue()
    {
        // The interval is clamped to 120..3600 seconds: a setting of 30 acts as 120, and 7200 acts
        // as 3600.
        var seconds = Math.Clamp(_options.CurrentValue.HostMetricsIntervalSeconds, 120, 3600);
        // A missing or unreadable state file counts as due, so metrics are sent right away.
        var last = TryReadLastSentUtc();
        if (last is null)
        {
            return true;
        }

        return DateTime.UtcNow - last.Value >= TimeSpan.FromSeconds(seconds);
    }

    public void MarkSent()
    {
        var path = _options.CurrentValue.ResolveMetricsStatePath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var state = new MetricsStateDto { LastSentUtc = DateTime.UtcNow };
        // Write errors here are not caught and reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
    }

    private DateTime? TryReadLastSentUtc()
    {
        var path = _options.CurrentValue.ResolveMetricsStatePath();
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<MetricsStateDto>(File.ReadAllText(path), JsonOptions);
            return state?.LastSentUtc;
        }
        catch
        {
            return null;
        }
    }

    private sealed class MetricsStateDto
    {
        public DateTime? LastSentUtc { get; set; }
    }
}
