using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxraNex.Ingest;
using LogSentinelAgent.Common;

namespace IxraNex.Configuration;

/// <summary>
/// The one read and write of appsettings.Local.json's "Agent" section: change gets the section
/// (empty when the file is missing) and says whether it changed it; only then is the file written.
/// A malformed file is left alone.
/// </summary>
internal static class LocalAgentSettingsFile
{
    public static bool Update(string directory, Func<JsonObject, bool> change)
    {
        var path = Path.Combine(directory, AppsettingsReader.LocalFileName);
        var root = File.Exists(path)
            ? JsonNode.Parse(
                File.ReadAllText(path),
                new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            : new JsonObject();
        if (root is null)
        {
            return false;
        }

        if (root["Agent"] is not JsonObject agent)
        {
            agent = new JsonObject();
            root["Agent"] = agent;
        }

        if (!change(agent))
        {
            return false;
        }

        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        return true;
    }

    public static string? GetString(JsonObject agent, string key) => AppsettingsReader.GetAgentString(agent, null, key);
}

/// <summary>Значения с сервера (organization, hostGroup, interval) в appsettings.Local.json.</summary>
public static class AppsettingsLocalAgentMerger
{
    public sealed class Delta
    {
        public bool HasOrganization { get; set; }
        public string? OrganizationName { get; set; }
        public bool HasHostGroup { get; set; }
        public string? HostGroup { get; set; }
        public bool HasCollectionInterval { get; set; }
        public TimeSpan CollectionInterval { get; set; }
    }

    /// <summary>
    /// Writes only the values that differ from the file; true with the delta when anything was
    /// written. The interval is clamped to 60 s through 7 days, as ingest sends it.
    /// </summary>
    public static bool TryMerge(string directory, AgentConfigResponseDto dto, ILogger logger, out Delta delta)
    {
        var result = new Delta();
        delta = result;
        try
        {
            return LocalAgentSettingsFile.Update(directory, agent =>
            {
                var org = dto.OrganizationName?.Trim();
                if (!string.IsNullOrEmpty(org))
                {
                    org = org.Length > 1024 ? org[..1024] : org;
                    result.HasOrganization = LocalAgentSettingsFile.GetString(agent, "OrganizationName") != org;
                    result.OrganizationName = org;
                }

                var hostGroup = dto.HostGroup?.Trim();
                if (hostGroup is not null)
                {
                    hostGroup = hostGroup.Length > 255 ? hostGroup[..255] : hostGroup;
                    result.HasHostGroup = (LocalAgentSettingsFile.GetString(agent, "HostGroup") ?? "") != hostGroup;
                    result.HostGroup = hostGroup;
                }

                if (dto.ExchangeIntervalSeconds is { } seconds)
                {
                    var interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 60, 604_800));
                    result.HasCollectionInterval = !TimeSpan.TryParse(LocalAgentSettingsFile.GetString(agent, "CollectionInterval"), out var current)
                        || current != interval;
                    result.CollectionInterval = interval;
                }

                if (result.HasOrganization)
                {
                    agent["OrganizationName"] = result.OrganizationName;
                }

                if (result.HasHostGroup)
                {
                    agent["HostGroup"] = result.HostGroup;
                }

                if (result.HasCollectionInterval)
                {
                    agent["CollectionInterval"] = result.CollectionInterval.ToString("c");
                }

                return result.HasOrganization || result.HasHostGroup || result.HasCollectionInterval;
            });
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось обновить appsettings.Local.json значениями с сервера.");
            delta = new Delta();
            return false;
        }
    }
}

public static class LocalAgentSettingsPatcher
{
    /// <summary>Sets Agent:name in the install folder's appsettings.Local.json only when it is absent.</summary>
    public static bool TrySetAgentPropertyIfMissing(string name, JsonNode value)
    {
        try
        {
            return LocalAgentSettingsFile.Update(AppContext.BaseDirectory, agent =>
            {
                if (agent.ContainsKey(name))
                {
                    return false;
                }

                agent[name] = value;
                return true;
            });
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Двойник AppsettingsLocalPreserver.RestoreMissingLocal установщика на стороне агента.</summary>
public static class LocalAppsettingsBootstrap
{
    /// <summary>
    /// When appsettings.Local.json is missing but the effective options carry a usable organization,
    /// writes it with those values and returns true.
    /// </summary>
    public static bool EnsureAfterUpgrade(AgentOptions options, ILogger logger)
    {
        var org = options.OrganizationName?.Trim() ?? "";
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, AppsettingsReader.LocalFileName))
            || org.Length == 0 || org.Equals("CHANGE_ME", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            LocalAgentSettingsFile.Update(AppContext.BaseDirectory, agent =>
            {
                agent["OrganizationName"] = org;
                if (!string.IsNullOrWhiteSpace(options.HostGroup))
                {
                    agent["HostGroup"] = options.HostGroup.Trim();
                }

                agent["CollectionInterval"] = options.CollectionInterval.ToString("c");
                if (!string.Equals(options.DataProtectionScope, "CurrentUser", StringComparison.OrdinalIgnoreCase))
                {
                    agent["DataProtectionScope"] = options.DataProtectionScope;
                }

                return true;
            });
            logger.LogInformation("Восстановлен appsettings.Local.json из текущих настроек (OrganizationName={Org}).", org);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось восстановить appsettings.Local.json.");
            return false;
        }
    }
}
