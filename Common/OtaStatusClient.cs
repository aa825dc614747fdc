/*
 * Builds the JSON body of an update-status report and posts it with a Bearer key. Sending never
 * throws: a blank base URL, a network error or a timeout is only logged. Any HTTP reply, including
 * an error status, is logged and treated as done.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace LogSentinelAgent.Common;

/// <summary>
/// POST {baseUrl}/api/v1/agent/update-status. The body's shape lives here for the updater and the
/// agent's own update-status client alike.
/// </summary>
public static class OtaStatusClient
{
    public const string RelativePath = "/api/v1/agent/update-status";

    public static string BuildBody(
        string machineGuid,
        string? hostGroup,
        string status,
        string? fromVersion,
        string? toVersion,
        string? error) =>
        new JsonObject
        {
            ["machineGuid"] = machineGuid,
            ["hostGroup"] = hostGroup ?? "",
            ["status"] = status,
            ["fromVersion"] = fromVersion,
            ["toVersion"] = toVersion,
            ["error"] = error,
            ["timestampUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        }.ToJsonString();

    public static async Task PostSafeAsync(
        string baseUrl,
        string apiKey,
        string machineGuid,
        string? hostGroup,
        string status,
        string? fromVersion,
        string? toVersion,
        string? error,
        Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            log($"update-status ({status}) не отправлен: Agent:BaseUrl не задан.");
            return;
        }

        try
        {
            // Each call uses its own client with a fixed 30-second timeout, independent of
            // Agent:HttpTimeout, and disposes it afterwards.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Trailing slashes are trimmed so that a base URL ending in '/' does not produce a
            // double slash before the path.
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + RelativePath)
            {
                Content = new StringContent(
                    BuildBody(machineGuid, hostGroup, status, fromVersion, toVersion, error),
                    Encoding.UTF8,
                    "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            // The status code is logged but not checked, so a 401 or 500 still returns normally.
            log($"update-status ({status}): HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex)
        {
            log($"update-status ({status}) не отправлен: {ex.Message}");
        }
    }
}
