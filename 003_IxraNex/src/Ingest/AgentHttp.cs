using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxraNex.Configuration;

namespace IxraNex.Ingest;

/// <summary>JSON POST with the agent's Bearer key, shared by every agent client.</summary>
internal static class AgentHttp
{
  public static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  /// <summary>machineGuid and hostGroup in the query, as agent/config sends them.</summary>
  public static Uri AgentUri(AgentOptions opts, string relativePath, string machineGuid, string? hostGroup) =>
    opts.ResolveAbsoluteUri(relativePath
      + "?machineGuid=" + Uri.EscapeDataString(machineGuid)
      + "&hostGroup=" + Uri.EscapeDataString(hostGroup ?? ""));

  public static async Task<HttpResponseMessage> PostJsonAsync(
    HttpClient http,
    Uri uri,
    string json,
    string apiKey,
    bool gzip,
    CancellationToken cancellationToken)
  {
    using var req = new HttpRequestMessage(HttpMethod.Post, uri);
    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    var bytes = Encoding.UTF8.GetBytes(json);
    if (gzip)
    {
      using var buffer = new MemoryStream();
      using (var zip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        zip.Write(bytes);
      bytes = buffer.ToArray();
    }

    req.Content = new ByteArrayContent(bytes);
    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
    if (gzip)
      req.Content.Headers.ContentEncoding.Add("gzip");
    return await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>True on a success status; a failure is logged and never thrown.</summary>
  public static async Task<bool> TryPostAsync(
    HttpClient http,
    Uri uri,
    object payload,
    string apiKey,
    ILogger logger,
    CancellationToken cancellationToken)
  {
    try
    {
      using var resp = await PostJsonAsync(
        http, uri, JsonSerializer.Serialize(payload, JsonOptions), apiKey, false, cancellationToken).ConfigureAwait(false);
      if (resp.IsSuccessStatusCode)
        return true;

      logger.LogWarning("POST {Path}: HTTP {Code}.", uri.AbsolutePath, (int)resp.StatusCode);
      return false;
    }
    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
    {
      logger.LogWarning(ex, "POST {Path}: ошибка.", uri.AbsolutePath);
      return false;
    }
  }
}
