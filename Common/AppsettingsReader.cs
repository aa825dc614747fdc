/*
 * Reads the "Agent" JSON object straight from the agent's settings files, without going through
 * the configuration system. A key resolves to the local file's value first and falls back to the
 * base file's. Values are returned as text or as a bool, whatever their JSON type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LogSentinelAgent.Common;

/// <summary>
/// Reads the agent's "Agent" section from appsettings.Local.json over appsettings.json. A missing or
/// malformed file reads as absent.
/// </summary>
public static class AppsettingsReader
{
    public const string LocalFileName = "appsettings.Local.json";
    public const string BaseFileName = "appsettings.json";

    public static string? ReadBaseUrl(string configDir)
    {
        var (local, baseSettings) = ReadAgentSections(configDir, LocalFileName, BaseFileName);
        return GetAgentString(local, baseSettings, "BaseUrl");
    }

    public static JsonObject? ReadAgentSection(string directory, string fileName)
    {
        try
        {
            var path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
                return null;

            // Property names match regardless of case, so "agent" or "baseurl" are found too.
            // Comments and trailing commas are accepted, as they are in appsettings files.
            var root = JsonNode.Parse(
                File.ReadAllText(path),
                new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // An "Agent" entry that is not an object reads the same as a missing one.
            return root?["Agent"] as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    public static (JsonObject? Local, JsonObject? Base) ReadAgentSections(string directory, string localName, string baseName) =>
        (ReadAgentSection(directory, localName), ReadAgentSection(directory, baseName));

    /// <summary>
    /// A local empty string still wins over the base value. A local JSON null, an object or an
    /// array falls back to the base file.
    /// </summary>
    public static string? GetAgentString(JsonObject? local, JsonObject? baseSettings, string key) =>
        AsString(local?[key]) ?? AsString(baseSettings?[key]);

    public static bool? GetAgentBool(JsonObject? local, JsonObject? baseSettings, string key) =>
        AsBool(local?[key]) ?? AsBool(baseSettings?[key]);

    private static string? AsString(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        // Non-string scalars come back as their JSON text, so 5 gives "5" and true gives "true".
        return value.TryGetValue<string>(out var text) ? text : value.ToJsonString();
    }

    private static bool? AsBool(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<bool>(out var flag))
            return flag;
        // Strings such as "true" or "False" also count as bools, and any other value gives null,
        // so the base file's value is used.
        return value.TryGetValue<string>(out var text) && bool.TryParse(text, out flag) ? flag : null;
    }
}
