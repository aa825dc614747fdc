using System.Net;
using System.Text.Json;
using IxraNex.Configuration;
using IxraNex.Events;
using Microsoft.Extensions.Options;

namespace IxraNex.Ingest;

public readonly record struct EventIngestOutcome(bool Ok, int? Status, string? Error)
{
  public bool IsAuthFailure => Status is 401 or 403;

  public bool IsValidationFailure => Status is 400 or 422;
}

/// <summary>
/// POST v2 batch на {BaseUrl}{EventIngestRelativePath}. Transient failures (network, 5xx, 429) are
/// retried up to IngestMaxRetries times with a growing pause.
/// </summary>
public sealed class EventIngestClient
{
  private readonly HttpClient _http;
  private readonly IOptionsMonitor<AgentOptions> _options;
  private readonly ILogger<EventIngestClient> _logger;

  public EventIngestClient(HttpClient http, IOptionsMonitor<AgentOptions> options, ILogger<EventIngestClient> logger)
  {
    _http = http;
    _options = options;
    _logger = logger;
  }

  public string SerializeBatch(NormalizedEventBatchDto batch) => JsonSerializer.Serialize(batch, AgentHttp.JsonOptions);

  public async Task<EventIngestOutcome> SendBatchJsonAsync(string json, string apiKey, CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    var uri = new Uri(opts.GetEventIngestUri());
    for (var attempt = 0; ; attempt++)
    {
      EventIngestOutcome outcome;
      try
      {
        using var resp = await AgentHttp.PostJsonAsync(_http, uri, json, apiKey, opts.EnableGzipRequests, cancellationToken)
          .ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
          return new EventIngestOutcome(true, (int)resp.StatusCode, null);

        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        outcome = new EventIngestOutcome(false, (int)resp.StatusCode, $"HTTP {(int)resp.StatusCode}: {body}");
        if ((int)resp.StatusCode < 500 && resp.StatusCode != HttpStatusCode.TooManyRequests)
          return outcome;
      }
      catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
      {
        outcome = new EventIngestOutcome(false, null, ex.Message);
      }

      if (attempt >= Math.Max(0, opts.IngestMaxRetries))
        return outcome;

      var delay = TimeSpan.FromSeconds(Math.Min(30, 1 << attempt));
      _logger.LogWarning("Event ingest: {Error}; повтор {Attempt} через {Delay}.", outcome.Error, attempt + 1, delay);
      await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
    }
  }
}
