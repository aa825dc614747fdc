/*
 * Fetches the agent's remote configuration with one authenticated GET and turns every outcome into
 * an AgentConfigFetchResult instead of throwing, except when the caller cancels. FetchAsync checks
 * the live pull switch and then delegates to the internal FetchOnceAsync. That method builds the
 * URI with BuildUri, sends the request and maps the HTTP status or parse result to a result kind.
 * The public static FetchOnceAsync runs the same path on a short-lived HttpClient, for callers
 * without an instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;
using IxraNex.Configuration;
using Microsoft.Extensions.Logging;

namespace IxraNex.Ingest;

/// <summary>
/// Клиент pull-конфигурации: <c>GET {BaseUrl}{AgentConfigRelativePath}?machineGuid=&amp;hostGroup=&amp;platform=windows</c>.
/// Пока pull выключен — запрос не выполняется.
/// </summary>
public sealed class AgentConfigClient
{
  /// <summary>
  /// Shared by all fetches. Case-insensitive matching accepts response properties in any casing.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
  };

  private readonly HttpClient _http;
  /// <summary>
  /// This is a monitor rather than a snapshot. FetchAsync reads CurrentValue on every call, so a
  /// change to EnableAgentConfigPull takes effect without rebuilding the client.
  /// </summary>
  private readonly IOptionsMonitor<AgentOptions> _options;
  private readonly ILogger<AgentConfigClient> _logger;

  public AgentConfigClient(
    HttpClient http,
    IOptionsMonitor<AgentOptions> options,
    ILogger<AgentConfigClient> logger)
  {
    _http = http;
    _options = options;
    _logger = logger;
  }

  public Task<AgentConfigFetchResult> FetchAsync(
    string machineGuid,
    string? hostGroupForQuery,
    string? apiKey,
    CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    if (!opts.EnableAgentConfigPull)
    {
      _logger.LogDebug("Запрос конфигурации с сервера отключён (EnableAgentConfigPull=false).");
      return Task.FromResult(AgentConfigFetchResult.Skipped());
    }

    return FetchOnceAsync(opts, machineGuid, hostGroupForQuery, apiKey, _http, _logger, cancellationToken);
  }

  /// <summary>
  /// Creates its own HttpClient bounded by opts.HttpTimeout and disposes it when the fetch
  /// completes.
  /// </summary>
  public static async Task<AgentConfigFetchResult> FetchOnceAsync(
    AgentOptions opts,
    string machineGuid,
    string? hostGroupForQuery,
    string? apiKey,
    ILogger? logger,
    CancellationToken cancellationToken)
  {
    using var http = new HttpClient { Timeout = opts.HttpTimeout };
    return await FetchOnceAsync(opts, machineGuid, hostGroupForQuery, apiKey, http, logger, cancellationToken)
      .ConfigureAwait(false);
  }

  internal static async Task<AgentConfigFetchResult> FetchOnceAsync(
    AgentOptions opts,
    string machineGuid,
    string? hostGroupForQuery,
    string? apiKey,
    HttpClient http,
    ILogger? logger,
    CancellationToken cancellationToken)
  {
    var uri = BuildUri(opts, machineGuid, hostGroupForQuery);
    
    try
    {
      using var req = new HttpRequestMessage(HttpMethod.Get, uri);
      req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

      using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);

      if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
      {
        logger?
          .LogWarning("GET agent/config отклонён: {Status}. Оставляем локальные настройки без изменений.",
            resp.StatusCode);
        return AgentConfigFetchResult.AuthFailure(resp.StatusCode);
      }

      if (resp.StatusCode == HttpStatusCode.BadRequest)
      {
        // The body is read for two reasons. A 400 whose text mentions hostGroup, in any case, is
        // flagged as ambiguous, and the full body is kept in the result while the log gets at most
        // 800 characters.
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var ambiguous = body.Contains("hostGroup", StringComparison.OrdinalIgnoreCase);
        logger?
          .LogWarning(
            "GET agent/config вернул 400. Если в кабинете для MachineGuid несколько групп, задайте HostGroup в appsettings.Local.json. Ответ: {Body}",
            Truncate(body, 800));
        return AgentConfigFetchResult.BadRequest(ambiguous, body);
      }

      // Any 5xx status, such as 502 or 503, becomes ServerError with its numeric code.
      if ((int)resp.StatusCode >= 500)
      {
        logger?.LogWarning("GET agent/config: HTTP {Code}. Локальные настройки без изменений.", (int)resp.StatusCode);
        return AgentConfigFetchResult.ServerError((int)resp.StatusCode);
      }

      // Only non-200 statuses below 500 reach this point, other than 400, 401 and 403; examples
      // are 204 and 404.
      if (resp.StatusCode != HttpStatusCode.OK)
      {
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        logger?.LogWarning("GET agent/config: неожиданный статус {Status}. Локальные настройки без изменений. Ответ: {Body}",
          resp.StatusCode, Truncate(body, 400));
        return AgentConfigFetchResult.Unexpected(resp.StatusCode, body);
      }

      await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
      var parsed = await JsonSerializer.DeserializeAsync<AgentConfigResponseDto>(
        stream, JsonOptions, cancellationToken).ConfigureAwait(false);

      // The result is null when the body is the JSON literal null. Malformed JSON throws instead
      // and lands in the generic catch as NetworkError with the parser's message.
      if (parsed is null)
      {
        logger?.LogWarning("GET agent/config: не удалось разобрать JSON. Локальные настройки без изменений.");
        return AgentConfigFetchResult.ParseError();
      }

      return AgentConfigFetchResult.Success(parsed);
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      // Reached only when the caller's token was not cancelled, which is how an HttpClient timeout
      // shows up.
      logger?.LogWarning("GET agent/config: таймаут HTTP. Локальные настройки без изменений.");
      return AgentConfigFetchResult.NetworkError("timeout");
    }
    catch (HttpRequestException ex)
    {
      logger?.LogWarning(ex, "GET agent/config: сетевая ошибка. Локальные настройки без изменений.");
      return AgentConfigFetchResult.NetworkError(ex.Message);
    }
    catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // A TaskCanceledException caused by the caller's token is rethrown, so that cancellation
      // does not become an error result.
      throw;
    }
    catch (Exception ex)
    {
      logger?.LogWarning(ex, "GET agent/config: ошибка. Локальные настройки без изменений.");
      return AgentConfigFetchResult.NetworkError(ex.Message);
    }
  }

  /// <summary>
  /// A BaseUrl ending in a slash and a path without a leading one are joined with exactly one
  /// slash. Both query values are percent-escaped, and a null host group still emits hostGroup=
  /// with an empty value.
  /// </summary>
  private static Uri BuildUri(AgentOptions opts, string machineGuid, string? hostGroupForQuery)
  {
    var baseUrl = opts.BaseUrl.TrimEnd('/');
    var path = opts.AgentConfigRelativePath.StartsWith('/')
      ? opts.AgentConfigRelativePath
      : "/" + opts.AgentConfigRelativePath;
    var query = "machineGuid=" + Uri.EscapeDataString(machineGuid)
      + "&hostGroup=" + Uri.EscapeDataString(hostGroupForQuery ?? "")
      + "&platform=windows";
    var full = baseUrl + path + "?" + query;
    
    return new Uri(full);
  }

  /// <summary>
  /// Example: a 1000-character body with max 800 yields its first 800 characters plus an ellipsis.
  /// Null or empty input yields an empty string.
  /// </summary>
  private static string Truncate(string s, int max)
  {
    if (string.IsNullOrEmpty(s))
      return "";
    return s.Length <= max ? s : s.Substring(0, max) + "…";
  }
}
