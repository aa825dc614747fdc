using System.Security.Cryptography;
using IxraNex.Configuration;
using LogSentinelAgent.Common;
using Microsoft.Extensions.Options;

namespace IxraNex.Ingest;

/// <summary>POST {AgentUpdateStatusRelativePath} with Common's update-status body; throws on failure.</summary>
public sealed class AgentUpdateStatusClient
{
  private readonly HttpClient _http;
  private readonly IOptionsMonitor<AgentOptions> _options;

  public AgentUpdateStatusClient(HttpClient http, IOptionsMonitor<AgentOptions> options)
  {
    _http = http;
    _options = options;
  }

  public async Task PostAsync(
    string machineGuid,
    string? hostGroup,
    string status,
    string? fromVersion,
    string? toVersion,
    string? error,
    string apiKey,
    CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    var body = OtaStatusClient.BuildBody(machineGuid, hostGroup?.Trim(), status, fromVersion, toVersion, error);
    using var resp = await AgentHttp.PostJsonAsync(
      _http, opts.ResolveAbsoluteUri(opts.AgentUpdateStatusRelativePath), body, apiKey, false, cancellationToken).ConfigureAwait(false);
    resp.EnsureSuccessStatusCode();
  }
}

/// <summary>Загрузка установщика OTA в кэш (installer-&lt;версия&gt;.exe).</summary>
public sealed class AgentInstallerClient
{
  private readonly HttpClient _http;
  private readonly IOptionsMonitor<AgentOptions> _options;

  public AgentInstallerClient(HttpClient http, IOptionsMonitor<AgentOptions> options)
  {
    _http = http;
    _options = options;
  }

  /// <summary>Refuses an installer larger than OtaMaxInstallerBytes; returns the cached file's path.</summary>
  public async Task<string> DownloadAsync(
    string installerUrl,
    string desiredVersion,
    string machineGuid,
    string apiKey,
    CancellationToken cancellationToken)
  {
    var opts = _options.CurrentValue;
    var cacheDir = opts.ResolveOtaCacheDirectory();
    Directory.CreateDirectory(cacheDir);
    var path = Path.Combine(cacheDir, "installer-" + desiredVersion.Replace('.', '_') + ".exe");

    using var req = new HttpRequestMessage(HttpMethod.Get, opts.ResolveAbsoluteUri(installerUrl));
    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
    resp.EnsureSuccessStatusCode();
    if (resp.Content.Headers.ContentLength > opts.OtaMaxInstallerBytes)
      throw new InvalidOperationException($"Установщик больше OtaMaxInstallerBytes ({opts.OtaMaxInstallerBytes}).");

    await using (var source = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
    await using (var target = File.Create(path))
    {
      var buffer = new byte[81920];
      long total = 0;
      int read;
      while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
      {
        total += read;
        if (total > opts.OtaMaxInstallerBytes)
        {
          target.Close();
          File.Delete(path);
          throw new InvalidOperationException($"Установщик больше OtaMaxInstallerBytes ({opts.OtaMaxInstallerBytes}).");
        }

        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
      }
    }

    // Off Windows a downloaded file runs only with its execute bits set.
    if (!OperatingSystem.IsWindows())
      File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

    return path;
  }

  public static bool VerifySha256(string path, string expectedHex)
  {
    try
    {
      using var stream = File.OpenRead(path);
      return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    catch
    {
      return false;
    }
  }
}
