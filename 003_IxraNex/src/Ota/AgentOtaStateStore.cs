/*
 * Persists the OTA failure counters as indented camelCase JSON in ota-state.json under the log
 * directory. Load returns a fresh state when the file is missing or unreadable or holds null, and
 * Save creates the directory and stamps LastUpdatedUtc.
 */
using System.Text.Json;
using IxraNex.Configuration;

namespace IxraNex.Ota;

public sealed class AgentOtaState
{
  public int ConsecutiveFailures { get; set; }
  public DateTime? LastAttemptUtc { get; set; }
  public DateTime? BackoffUntilUtc { get; set; }
  public DateTime? LastUpdatedUtc { get; set; }
}

public sealed class AgentOtaStateStore
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true
  };

  public static string ResolvePath(AgentOptions opts)
    => Path.Combine(opts.ResolveLogDirectory(), "ota-state.json");

  /// <summary>
  /// Any read or parse error yields defaults, which means zero failures and no backoff.
  /// </summary>
  public static AgentOtaState Load(string path)
  {
    if (!File.Exists(path))
      return new AgentOtaState();

    try
    {
      var json = File.ReadAllText(path);
      return JsonSerializer.Deserialize<AgentOtaState>(json, JsonOptions) ?? new AgentOtaState();
    }
    catch
    {
      return new AgentOtaState();
    }
  }

  public static void Save(string path, AgentOtaState state)
  {
    var dir = Path.GetDirectoryName(path);
    if (!string.IsNullOrEmpty(dir))
      Directory.CreateDirectory(dir);

    // The timestamp is set on every save, including resets.
    state.LastUpdatedUtc = DateTime.UtcNow;
    var json = JsonSerializer.Serialize(state, JsonOptions);
    File.WriteAllText(path, json);
  }
}
