using IxraNex.Configuration;
using IxraNex.Platform;
using Microsoft.Extensions.Options;

namespace IxraNex.Ingest;

public sealed class AgentHealthPayload
{
  public string Host { get; set; } = "";
  public string AgentVersion { get; set; } = "";
  public string ServiceStatus { get; set; } = "";
  public long UptimeSec { get; set; }
  public string? LastIngestAtUtc { get; set; }
  public string? LastIngestError { get; set; }
  public int SpoolPendingBatches { get; set; }
  public string OtaStatus { get; set; } = "";
  public List<string> NetworkAddresses { get; set; } = [];
}

/// <summary>POST {AgentHealthRelativePath}: heartbeat агента.</summary>
public sealed class AgentHealthClient
{
  private readonly HttpClient _http;
  private readonly IOptionsMonitor<AgentOptions> _options;
  private readonly ILogger<AgentHealthClient> _logger;

  public AgentHealthClient(HttpClient http, IOptionsMonitor<AgentOptions> options, ILogger<AgentHealthClient> logger)
  {
    _http = http;
    _options = options;
    _logger = logger;
  }

  public Task<bool> PostAsync(
    string machineGuid,
    string hostGroup,
    string apiKey,
    AgentHealthPayload payload,
    CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    var uri = AgentHttp.AgentUri(opts, opts.AgentHealthRelativePath, machineGuid, hostGroup);
    return AgentHttp.TryPostAsync(_http, uri, payload, apiKey, _logger, cancellationToken);
  }
}

/// <summary>POST {AgentMetricsRelativePath}: метрики хоста; true только при успехе.</summary>
public sealed class AgentMetricsClient
{
  private readonly HttpClient _http;
  private readonly IOptionsMonitor<AgentOptions> _options;
  private readonly ILogger<AgentMetricsClient> _logger;

  public AgentMetricsClient(HttpClient http, IOptionsMonitor<AgentOptions> options, ILogger<AgentMetricsClient> logger)
  {
    _http = http;
    _options = options;
    _logger = logger;
  }

  public Task<bool> PostAsync(
    string machineGuid,
    string hostGroup,
    string apiKey,
    HostMetricsPayload metrics,
    CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    var uri = AgentHttp.AgentUri(opts, opts.AgentMetricsRelativePath, machineGuid, hostGroup);
    return AgentHttp.TryPostAsync(_http, uri, metrics, apiKey, _logger, cancellationToken);
  }
}
