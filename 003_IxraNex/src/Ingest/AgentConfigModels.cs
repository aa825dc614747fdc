using System.Net;

namespace IxraNex.Ingest;

/// <summary>Ответ GET agent/config (camelCase на проводе).</summary>
public sealed class AgentConfigResponseDto
{
  public string? OrganizationName { get; set; }
  public string? HostGroup { get; set; }
  public int? ExchangeIntervalSeconds { get; set; }
  public long? ConfigRevision { get; set; }
  public string? DesiredAgentVersion { get; set; }
  public AgentUpdateDto? AgentUpdate { get; set; }
  public CollectionProfileDto? CollectionProfile { get; set; }
}

public sealed class AgentUpdateDto
{
  public bool IsInstall { get; set; }
  public string? InstallerUrl { get; set; }
  public string? Sha256 { get; set; }
}

public sealed class CollectionProfileDto
{
  public int? ScheduleTimesPerDay { get; set; }
  public string? ScheduleTime { get; set; }
  public string? LlmProvider { get; set; }
  public string? LlmModel { get; set; }
  public List<string>? EnabledModules { get; set; }
  public string? RunNowToken { get; set; }
}

public sealed class AgentConfigFetchResult
{
  public enum ResultKind
  {
    Success,
    Skipped,
    AuthFailure,
    BadRequest,
    ServerError,
    Unexpected,
    ParseError,
    NetworkError,
  }

  private AgentConfigFetchResult(ResultKind kind, AgentConfigResponseDto? payload = null, string? detail = null)
  {
    Kind = kind;
    Payload = payload;
    Detail = detail;
  }

  public ResultKind Kind { get; }

  public AgentConfigResponseDto? Payload { get; }

  /// <summary>What went wrong: the status, the response body or the network error.</summary>
  public string? Detail { get; }

  public static AgentConfigFetchResult Success(AgentConfigResponseDto payload) => new(ResultKind.Success, payload);

  public static AgentConfigFetchResult Skipped() => new(ResultKind.Skipped);

  public static AgentConfigFetchResult AuthFailure(HttpStatusCode status) => new(ResultKind.AuthFailure, detail: status.ToString());

  public static AgentConfigFetchResult BadRequest(bool ambiguousHostGroup, string body) =>
    new(ResultKind.BadRequest, detail: (ambiguousHostGroup ? "ambiguous hostGroup: " : "") + body);

  public static AgentConfigFetchResult ServerError(int status) => new(ResultKind.ServerError, detail: status.ToString());

  public static AgentConfigFetchResult Unexpected(HttpStatusCode status, string body) =>
    new(ResultKind.Unexpected, detail: $"{(int)status}: {body}");

  public static AgentConfigFetchResult ParseError() => new(ResultKind.ParseError);

  public static AgentConfigFetchResult NetworkError(string error) => new(ResultKind.NetworkError, detail: error);
}
