/*
 * Decides, on each call with a fetched config, whether to update the agent in place, and if so
 * starts an external process to install a hash-verified installer. TryRunOtaAsync applies its
 * gates in order: the feature switch and install flag, a minimum running version, a desired
 * version newer than the current one, a 24-hour backoff after repeated failures, and a recent
 * in-progress marker for the same version. Two JSON files in the log directory carry state between
 * calls: the failure counters kept through AgentOtaStateStore, and ota-in-progress.json. Status is
 * posted to the server as downloading, installing, success or failed. A true return means a
 * process was launched and the service should exit.
 */
using System.Diagnostics;
using System.Text.Json;
using LogSentinelAgent.Common;
using IxraNex.Configuration;
using IxraNex.Ingest;
using IxraNex.Platform;
using Microsoft.Extensions.Logging;

namespace IxraNex.Ota;

public sealed class AgentOtaCoordinator
{
  /// <summary>
  /// Example: a marker for the same desired version started 30 minutes ago blocks a new attempt. A
  /// marker started 50 minutes ago, or one for another version, does not.
  /// </summary>
  private static readonly TimeSpan OtaInProgressGrace = TimeSpan.FromMinutes(45);
  private const string UpdaterExeName = "LogSentinelUpdater.exe";

  private readonly AgentUpdateStatusClient _updateStatus;
  private readonly AgentInstallerClient _installer;
  private readonly ILogger<AgentOtaCoordinator> _logger;

  public AgentOtaCoordinator(
    AgentUpdateStatusClient updateStatus,
    AgentInstallerClient installer,
    ILogger<AgentOtaCoordinator> logger)
  {
    _updateStatus = updateStatus;
    _installer = installer;
    _logger = logger;
  }

  /// <summary>Returns true if service should exit (updater launched).</summary>
  public async Task<bool> TryRunOtaAsync(
    AgentOptions opts,
    AgentConfigResponseDto? config,
    string machineGuid,
    string apiKey,
    CancellationToken cancellationToken)
  {
    // The pattern needs both a non-null AgentUpdate and IsInstall true. It also binds update for
    // the URL and hash checks below.
    if (!opts.EnableOtaUpdate || config?.AgentUpdate is not { IsInstall: true } update)
      return false;

    var current = AgentVersionInfo.Informational;
    if (!SemVerComparer.IsGreaterOrEqual(current, opts.MinOtaAgentVersion))
    {
      _logger.LogWarning(
        "OTA пропущен: версия агента {Current} < MinOtaAgentVersion {Min}. Нужна ручная установка.",
        current, opts.MinOtaAgentVersion);
      return false;
    }

    var desired = config.DesiredAgentVersion?.Trim();
    if (string.IsNullOrEmpty(desired))
    {
      _logger.LogWarning("OTA: desiredAgentVersion не задан в config.");
      return false;
    }

    // Reached when the running version is equal to or above the desired one, e.g. running 2.1.0
    // with 2.0.5 desired. The update counts as done: the cache is purged inclusively, success is
    // posted, the counters are reset and the marker is removed before returning false.
    if (!SemVerComparer.IsLessThan(current, desired))
    {
      _logger.LogInformation("OTA: локальная версия {Current} уже ≥ {Desired}.", current, desired);
      TryPurgeInstallerCache(opts, current, _logger);
      await SafePostStatusAsync(machineGuid, opts.HostGroup, "success", current, desired, null, apiKey, cancellationToken).ConfigureAwait(false);
      ResetOtaState(opts);
      ClearInProgress(opts);
      return false;
    }

    if (IsInBackoff(opts))
    {
      _logger.LogInformation("OTA: backoff до {Until} UTC.", GetBackoffUntil(opts));
      return false;
    }

    if (TryGetInProgress(opts, out var active) &&
        active.DesiredVersion == desired &&
        DateTime.UtcNow - active.StartedUtc < OtaInProgressGrace)
    {
      _logger.LogInformation(
        "OTA: установка {Desired} уже запущена ({StartedUtc:u}), ждём завершения.",
        desired, active.StartedUtc);
      return false;
    }

    var installerUrl = update.InstallerUrl?.Trim();
    var sha256 = update.Sha256?.Trim();
    if (string.IsNullOrEmpty(installerUrl) || string.IsNullOrEmpty(sha256))
    {
      _logger.LogWarning("OTA: installerUrl или sha256 отсутствуют в agentUpdate.");
      return false;
    }

    // An absolute URL is rejected before any download or status post.
    if (!installerUrl.StartsWith('/'))
    {
      _logger.LogWarning("OTA: installerUrl должен быть относительным: {Url}", installerUrl);
      return false;
    }

    try
    {
      // Unlike the purge after a completed update, inclusive is false here, so the running version
      // itself is excluded from the cleaner's cutoff.
      TryPurgeInstallerCache(opts, current, _logger, inclusive: false);

      var installerPath = await ResolveInstallerPathAsync(
        opts, installerUrl, desired, sha256, machineGuid, apiKey, cancellationToken).ConfigureAwait(false);

      await _updateStatus.PostAsync(
        machineGuid, opts.HostGroup, "installing", current, desired, null, apiKey, cancellationToken).ConfigureAwait(false);

      var installDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
      // The updater is tried first. If it is missing, not runnable or fails to start, the
      // installer is started directly with the silent update flags. If both fail, the exception is
      // handled by the catch below.
      if (!TryLaunchUpdater(opts, installerPath, sha256, machineGuid, desired, apiKey, installDir, out var launchError))
      {
        _logger.LogWarning("OTA: updater недоступен ({Error}), запуск установщика напрямую.", launchError);
        if (!TryLaunchInstallerDirect(installerPath, installDir, out launchError))
          throw new InvalidOperationException(launchError ?? "Не удалось запустить OTA (updater/installer).");

        _logger.LogInformation(
          "OTA: установщик запущен напрямую (/SILENT /UPDATE), TARGETDIR={Dir}.", installDir);
      }

      // The marker is written only after a launch succeeds. Later calls read it for the
      // grace-period check while the install runs.
      MarkInProgress(opts, desired);
      _logger.LogInformation(
        "OTA: процесс установки запущен для {Current} → {Desired}.", current, desired);
      return true;
    }
    catch (Exception ex)
    {
      // A failure in download, hash check, the installing post or launch counts toward backoff,
      // clears the marker and posts failed. That last post cannot throw.
      _logger.LogError(ex, "OTA failed: {Current} → {Desired}.", current, desired);
      RecordAttempt(opts, success: false);
      ClearInProgress(opts);
      await SafePostStatusAsync(
        machineGuid, opts.HostGroup, "failed", current, desired, ex.Message, apiKey, cancellationToken).ConfigureAwait(false);
      return false;
    }
  }

  /// <summary>
  /// Returns a cached installer named from the version, e.g. installer-2_1_0.exe for 2.1.0, when
  /// its hash matches. Otherwise it posts downloading and downloads a new copy. On a hash mismatch
  /// it deletes the download and throws, so the file is not kept.
  /// </summary>
  private async Task<string> ResolveInstallerPathAsync(
    AgentOptions opts,
    string installerUrl,
    string desired,
    string sha256,
    string machineGuid,
    string apiKey,
    CancellationToken cancellationToken)
  {
    var cacheDir = opts.ResolveOtaCacheDirectory();
    Directory.CreateDirectory(cacheDir);
    var fileName = "installer-" + desired.Replace('.', '_') + ".exe";
    var cachedPath = Path.Combine(cacheDir, fileName);

    if (File.Exists(cachedPath) && AgentInstallerClient.VerifySha256(cachedPath, sha256))
    {
      _logger.LogInformation("OTA: используем кэш установщика {Path}.", cachedPath);
      return cachedPath;
    }

    await _updateStatus.PostAsync(
      machineGuid, opts.HostGroup, "downloading", AgentVersionInfo.Informational, desired, null, apiKey, cancellationToken).ConfigureAwait(false);

    var downloaded = await _installer.DownloadAsync(installerUrl, desired, machineGuid, apiKey, cancellationToken).ConfigureAwait(false);
    if (!AgentInstallerClient.VerifySha256(downloaded, sha256))
    {
      TryDelete(downloaded);
      throw new InvalidOperationException("SHA256 установщика не совпадает с agentUpdate.sha256.");
    }

    return downloaded;
  }

  private bool TryLaunchUpdater(
    AgentOptions opts,
    string installerPath,
    string sha256,
    string machineGuid,
    string desiredVersion,
    string apiKey,
    string installDir,
    out string? error)
  {
    error = null;
    var updaterPath = ResolveUpdaterPath(opts);
    if (!IsUpdaterRunnable(updaterPath))
    {
      error = $"Updater not runnable (missing runtime next to {updaterPath}).";
      _logger.LogWarning("OTA: {Error}", error);
      return false;
    }

    // The updater's output is appended to ota-updater.log in the log directory by a background
    // copy task.
    var logPath = Path.Combine(opts.ResolveLogDirectory(), "ota-updater.log");

    var psi = new ProcessStartInfo
    {
      FileName = updaterPath,
      UseShellExecute = false,
      CreateNoWindow = true,
      WorkingDirectory = installDir,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    // ArgumentList passes each value as one argument without manual quoting, even a path with
    // spaces. The install directory is given as both the install directory and the config
    // directory.
    psi.ArgumentList.Add("--install");
    psi.ArgumentList.Add(installerPath);
    psi.ArgumentList.Add("--sha256");
    psi.ArgumentList.Add(sha256);
    psi.ArgumentList.Add("--install-dir");
    psi.ArgumentList.Add(installDir);
    psi.ArgumentList.Add("--machine-guid");
    psi.ArgumentList.Add(machineGuid);
    psi.ArgumentList.Add("--host-group");
    psi.ArgumentList.Add(opts.HostGroup?.Trim() ?? "");
    psi.ArgumentList.Add("--to-version");
    psi.ArgumentList.Add(desiredVersion);
    psi.ArgumentList.Add("--from-version");
    psi.ArgumentList.Add(AgentVersionInfo.Informational);
    psi.ArgumentList.Add("--config-dir");
    psi.ArgumentList.Add(installDir);
    // The API key goes to the child through its environment rather than its command line.
    psi.Environment["LOG_SENTINEL_OTA_API_KEY"] = apiKey;

    try
    {
      var process = Process.Start(psi);
      if (process is null)
      {
        error = "Process.Start returned null.";
        return false;
      }

      // The copy task is not awaited; it runs until the updater exits, and any error in it is
      // discarded, so logging problems never fail the launch.
      _ = Task.Run(async () =>
      {
        try { await AppendProcessOutputAsync(process, logPath).ConfigureAwait(false); }
        catch { /* ignore */ }
      });

      _logger.LogInformation(
        "OTA: LogSentinelUpdater.exe запущен (PID {Pid}), лог: {Log}.",
        process.Id, logPath);
      return true;
    }
    catch (Exception ex)
    {
      error = ex.Message;
      return false;
    }
  }

  private static bool TryLaunchInstallerDirect(string installerPath, string installDir, out string? error)
  {
    error = null;
    if (!File.Exists(installerPath))
    {
      error = $"Installer not found: {installerPath}";
      return false;
    }

    var psi = new ProcessStartInfo
    {
      FileName = installerPath,
      UseShellExecute = false,
      CreateNoWindow = true
    };
    psi.ArgumentList.Add("/SILENT");
    psi.ArgumentList.Add("/UPDATE");
    psi.ArgumentList.Add("/TARGETDIR=" + installDir);

    try
    {
      Process.Start(psi);
      return true;
    }
    catch (Exception ex)
    {
      error = ex.Message;
      return false;
    }
  }

  /// <summary>
  /// The updater counts as runnable when a companion dll sits beside it, or otherwise when the
  /// executable exceeds 15,000,000 bytes. For example, a 20 MB executable with no dll passes, and a
  /// 200 KB one does not.
  /// </summary>
  private static bool IsUpdaterRunnable(string updaterPath)
  {
    if (!File.Exists(updaterPath))
      return false;

    var dir = Path.GetDirectoryName(updaterPath);
    if (string.IsNullOrEmpty(dir))
      return false;

    if (File.Exists(Path.Combine(dir, "LogSentinelUpdater.dll")))
      return true;

    var length = new FileInfo(updaterPath).Length;
    return length > 15_000_000;
  }

  private static async Task AppendProcessOutputAsync(Process process, string logPath)
  {
    var dir = Path.GetDirectoryName(logPath);
    if (!string.IsNullOrEmpty(dir))
      Directory.CreateDirectory(dir);

    // Both pipes are drained at the same time, because reading only one could let the other fill
    // and stall the child. The exit code is appended after both readers finish, so it is the last
    // line of the log.
    async Task ReadStreamAsync(StreamReader reader)
    {
      while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        await File.AppendAllTextAsync(logPath, line + Environment.NewLine).ConfigureAwait(false);
    }

    var stdout = ReadStreamAsync(process.StandardOutput);
    var stderr = ReadStreamAsync(process.StandardError);
    await process.WaitForExitAsync().ConfigureAwait(false);
    await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
    await File.AppendAllTextAsync(logPath, $"Exit code: {process.ExitCode}{Environment.NewLine}").ConfigureAwait(false);
  }

  /// <summary>
  /// A configured OtaUpdaterPath, trimmed, takes precedence; otherwise the updater is expected in
  /// the agent's base directory.
  /// </summary>
  private static string ResolveUpdaterPath(AgentOptions opts)
  {
    if (!string.IsNullOrWhiteSpace(opts.OtaUpdaterPath))
      return opts.OtaUpdaterPath.Trim();

    return Path.Combine(AppContext.BaseDirectory, UpdaterExeName);
  }

  private static string InProgressPath(AgentOptions opts)
    => Path.Combine(opts.ResolveLogDirectory(), "ota-in-progress.json");

  private sealed class OtaInProgress
  {
    public DateTime StartedUtc { get; set; }
    public string DesiredVersion { get; set; } = "";
  }

  private static void MarkInProgress(AgentOptions opts, string desired)
  {
    try
    {
      var state = new OtaInProgress { StartedUtc = DateTime.UtcNow, DesiredVersion = desired };
      File.WriteAllText(InProgressPath(opts), JsonSerializer.Serialize(state));
    }
    catch { /* best effort */ }
  }

  private static void ClearInProgress(AgentOptions opts)
  {
    try
    {
      var path = InProgressPath(opts);
      if (File.Exists(path))
        File.Delete(path);
    }
    catch { /* best effort */ }
  }

  /// <summary>
  /// Returns false for a missing or unreadable file, and for a marker whose StartedUtc is still the
  /// default. In those cases nothing blocks a new attempt.
  /// </summary>
  private static bool TryGetInProgress(AgentOptions opts, out OtaInProgress state)
  {
    state = new OtaInProgress();
    try
    {
      var path = InProgressPath(opts);
      if (!File.Exists(path))
        return false;

      state = JsonSerializer.Deserialize<OtaInProgress>(File.ReadAllText(path)) ?? new OtaInProgress();
      return state.StartedUtc > DateTime.MinValue;
    }
    catch
    {
      return false;
    }
  }

  private static bool IsInBackoff(AgentOptions opts)
  {
    var state = AgentOtaStateStore.Load(AgentOtaStateStore.ResolvePath(opts));
    return state.BackoffUntilUtc.HasValue && state.BackoffUntilUtc.Value > DateTime.UtcNow;
  }

  private static DateTime? GetBackoffUntil(AgentOptions opts)
    => AgentOtaStateStore.Load(AgentOtaStateStore.ResolvePath(opts)).BackoffUntilUtc;

  /// <summary>
  /// Example with OtaMaxConsecutiveFailures set to 3: the third consecutive failure sets a backoff
  /// 24 hours from now. A setting of 0 or less acts as 1. The counter is not reset when backoff
  /// starts, so each later failure pushes the backoff out again.
  /// </summary>
  private static void RecordAttempt(AgentOptions opts, bool success)
  {
    var path = AgentOtaStateStore.ResolvePath(opts);
    var state = AgentOtaStateStore.Load(path);
    state.LastAttemptUtc = DateTime.UtcNow;
    if (success)
    {
      state.ConsecutiveFailures = 0;
      state.BackoffUntilUtc = null;
    }
    else
    {
      state.ConsecutiveFailures++;
      if (state.ConsecutiveFailures >= Math.Max(1, opts.OtaMaxConsecutiveFailures))
        state.BackoffUntilUtc = DateTime.UtcNow.AddHours(24);
    }

    try { AgentOtaStateStore.Save(path, state); }
    catch { /* best effort */ }
  }

  /// <summary>
  /// Saving a fresh state clears the failure count, the last attempt time and the backoff.
  /// </summary>
  private static void ResetOtaState(AgentOptions opts)
  {
    var path = AgentOtaStateStore.ResolvePath(opts);
    try { AgentOtaStateStore.Save(path, new AgentOtaState()); }
    catch { /* best effort */ }
  }

  /// <summary>
  /// Errors are logged at debug level and never escape, so cache cleanup cannot fail an OTA run.
  /// </summary>
  private static void TryPurgeInstallerCache(
    AgentOptions opts,
    string throughVersion,
    ILogger logger,
    bool inclusive = true)
  {
    try
    {
      var dir = opts.ResolveOtaCacheDirectory();
      var removed = OtaInstallerCacheCleaner.PurgeThroughVersion(
        dir,
        throughVersion,
        inclusive,
        msg => logger.LogDebug("OTA cache: {Message}", msg));
      if (removed > 0)
        logger.LogInformation("OTA cache: удалено {Count} файл(ов) из {Dir} (≤ {Version}).", removed, dir, throughVersion);
    }
    catch (Exception ex)
    {
      logger.LogDebug(ex, "OTA cache cleanup skipped.");
    }
  }

  private static void TryDelete(string path)
  {
    try
    {
      if (File.Exists(path))
        File.Delete(path);
    }
    catch { /* best effort */ }
  }

  /// <summary>
  /// Used for status posts whose failure must not change the outcome. The downloading and
  /// installing posts call the client directly, so if they fail the attempt is aborted.
  /// </summary>
  private async Task SafePostStatusAsync(
    string machineGuid,
    string? hostGroup,
    string status,
    string fromVersion,
    string? toVersion,
    string? error,
    string apiKey,
    CancellationToken cancellationToken)
  {
    try
    {
      await _updateStatus.PostAsync(
        machineGuid, hostGroup, status, fromVersion, toVersion, error, apiKey, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "POST update-status ({Status}) failed.", status);
    }
  }
}
