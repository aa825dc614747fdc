using System.Text.Json;
using IxraNex.Configuration;
using Microsoft.Extensions.Options;

namespace IxraNex.Ingest;

/// <summary>
/// Конец последнего собранного периода (UTC) для набора журналов. The value belongs to its set of
/// log names (order and letter case aside); another set reads as none.
/// </summary>
public sealed class IngestWatermarkStore
{
  private readonly IOptionsMonitor<AgentOptions> _options;

  public IngestWatermarkStore(IOptionsMonitor<AgentOptions> options)
  {
    _options = options;
  }

  public DateTime? TryReadEventIngestPeriodEndUtc(IEnumerable<string> logNames)
  {
    try
    {
      var path = _options.CurrentValue.ResolveWatermarkStatePath();
      if (!File.Exists(path))
        return null;

      var state = JsonSerializer.Deserialize<WatermarkState>(File.ReadAllText(path), AgentHttp.JsonOptions);
      if (state?.EventIngestPeriodEndUtc is not { } end || state.LogNames != LogSetKey(logNames))
        return null;

      return DateTime.SpecifyKind(end.ToUniversalTime(), DateTimeKind.Utc);
    }
    catch
    {
      return null;
    }
  }

  public void SaveEventIngestPeriodEndUtc(DateTime periodEndUtc, IEnumerable<string> logNames)
  {
    var path = _options.CurrentValue.ResolveWatermarkStatePath();
    var dir = Path.GetDirectoryName(path);
    if (!string.IsNullOrEmpty(dir))
      Directory.CreateDirectory(dir);

    var state = new WatermarkState { LogNames = LogSetKey(logNames), EventIngestPeriodEndUtc = periodEndUtc.ToUniversalTime() };
    File.WriteAllText(path, JsonSerializer.Serialize(state, AgentHttp.JsonOptions));
  }

  private static string LogSetKey(IEnumerable<string> logNames) =>
    string.Join("|", logNames.Select(n => n.Trim().ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal));

  private sealed class WatermarkState
  {
    public string LogNames { get; set; } = "";
    public DateTime? EventIngestPeriodEndUtc { get; set; }
  }
}
