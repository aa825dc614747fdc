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

/// <summary>POST JSON with machineGuid and hostGroup in the query; a failure is logged, never thrown.</summary>
public abstract class AgentPostClient
{
  private readonly HttpClient _http;
  private readonly IOptionsMonitor<AgentOptions> _options;
  private readonly ILogger _logger;

  protected AgentPostClient(HttpClient http, IOptionsMonitor<AgentOptions> options, ILogger logger)
  {
    _http = http;
    _options = options;
    _logger = logger;
  }

  protected Task<bool> PostAsync(
    Func<AgentOptions, string> relativePath,
    string machineGuid,
    string hostGroup,
    string apiKey,
    object payload,
    CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    var uri = AgentHttp.AgentUri(opts, relativePath(opts), machineGuid, hostGroup);
    return AgentHttp.TryPostAsync(_http, uri, payload, apiKey, _logger, cancellationToken);
  }
}

/// <summary>POST {AgentHealthRelativePath}: heartbeat агента.</summary>
public sealed class AgentHealthClient : AgentPostClient
{
  public AgentHealthClient(HttpClient http, IOptionsMonitor<AgentOptions> options, ILogger<AgentHealthClient> logger)
    : base(http, options, logger)
  {
  }

  public Task<bool> PostAsync(
    string machineGuid,
    string hostGroup,
    string apiKey,
    AgentHealthPayload payload,
    CancellationToken cancellationToken) =>
    PostAsync(o => o.AgentHealthRelativePath, machineGuid, hostGroup, apiKey, payload, cancellationToken);
}

/// <summary>POST {AgentMetricsRelativePath}: метрики хоста; true только при успехе.</summary>
public sealed class AgentMetricsClient : AgentPostClient
{
  public AgentMetricsClient(HttpClient http, IOptionsMonitor<AgentOptions> options, ILogger<AgentMetricsClient> logger)
    : base(http, options, logger)
  {
  }

  public Task<bool> PostAsync(
    string machineGuid,
    string hostGroup,
    string apiKey,
    HostMetricsPayload metrics,
    CancellationToken cancellationToken) =>
    PostAsync(o => o.AgentMetricsRelativePath, machineGuid, hostGroup, apiKey, metrics, cancellationToken);
}
