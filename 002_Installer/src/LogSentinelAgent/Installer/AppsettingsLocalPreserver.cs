/*
 * Manages the agent's user settings file appsettings.Local.json across installs. Capture reads the
 * Agent values from the local and base files into a Snapshot. RestoreMissingLocal later rebuilds a
 * minimal local file from that snapshot, so the snapshot has to be taken while the old files are
 * still present. ShouldPreserveExistingLocal tells the copy step to keep an existing local file.
 * On a fresh install, WriteFreshInstallLocal creates the file and VerifyFreshInstallLocal checks
 * it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LogSentinelAgent.Common;

namespace LogSentinelAgent.Installer;

internal static class AppsettingsLocalPreserver
{
    private const string LocalFileName = "appsettings.Local.json";
    private const string BaseFileName = "appsettings.json";

    internal sealed class Snapshot
    {
        public string? OrganizationName { get; init; }

        public string? HostGroup { get; init; }

        public string? CollectionInterval { get; init; }

        public string? DataProtectionScope { get; init; }

        public bool? UseNormalizedEventIngest { get; init; }

        /// <summary>
        /// A blank name, or "CHANGE_ME" in any letter case, does not count as a configured
        /// organization.
        /// </summary>
        public bool HasUsableOrganization =>
            !string.IsNullOrWhiteSpace(OrganizationName)
            && !OrganizationName.Equals("CHANGE_ME", StringComparison.OrdinalIgnoreCase);
    }

    internal static Snapshot Capture(string installDirectory)
    {
        var (local, baseSettings) = AppsettingsReader.ReadAgentSections(installDirectory, LocalFileName, BaseFileName);

        return new Snapshot
        {
            OrganizationName = AppsettingsReader.GetAgentString(local, baseSettings, "OrganizationName"),
            HostGroup = AppsettingsReader.GetAgentString(local, baseSettings, "HostGroup"),
            CollectionInterval = AppsettingsReader.GetAgentString(local, baseSettings, "CollectionInterval"),
            DataProtectionScope = AppsettingsReader.GetAgentString(local, baseSettings, "DataProtectionScope"),
            UseNormalizedEventIngest = AppsettingsReader.GetAgentBool(local, baseSettings, "EnableV2EventIngest")
        };
    }

    internal static bool RestoreMissingLocal(string installDirectory, Snapshot snapshot)
    {
        var localPath = Path.Combine(installDirectory, LocalFileName);
        // An existing local file is never overwritten, and false means nothing was written.
        if (File.Exists(localPath))
            return false;

        // DataProtectionScope or the ingest flag alone does not justify writing a file. For
        // example, a snapshot holding only DataProtectionScope returns false.
        if (!snapshot.HasUsableOrganization && string.IsNullOrWhiteSpace(snapshot.HostGroup)
            && string.IsNullOrWhiteSpace(snapshot.CollectionInterval))
            return false;

        var agent = new JsonObject();
        if (snapshot.HasUsableOrganization)
            agent["OrganizationName"] = snapshot.OrganizationName!.Trim();

        var hostGroup = snapshot.HostGroup?.Trim();
        if (!string.IsNullOrEmpty(hostGroup))
            agent["HostGroup"] = hostGroup;

        var interval = snapshot.CollectionInterval?.Trim();
        if (!string.IsNullOrEmpty(interval))
            agent["CollectionInterval"] = interval;

        var dataProtection = snapshot.DataProtectionScope?.Trim();
        if (!string.IsNullOrEmpty(dataProtection))
            agent["DataProtectionScope"] = dataProtection;

        // A usable organization forces the flag to true. For example, an organization that is set
        // together with a captured false is still written as true.
        agent["EnableV2EventIngest"] = snapshot.UseNormalizedEventIngest == true || snapshot.HasUsableOrganization;

        var root = new JsonObject { ["Agent"] = agent };
        var content = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(localPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return true;
    }

    /// <summary>Файлы настроек не перезаписываются из пакета — пользовательский выбор сохраняется при обновлении.</summary>
    internal static bool ShouldPreserveExistingLocal(string targetDir, string relativePath)
    {
        // Only the file name of the packaged path is checked, but existence is tested at the local
        // file in the root of targetDir.
        if (!IsAppsettingsLocalRelative(relativePath))
            return false;

        return File.Exists(Path.Combine(targetDir, LocalFileName));
    }

    internal static bool IsAppsettingsLocalRelative(string relativePath) =>
        Path.GetFileName(relativePath.Replace('/', Path.DirectorySeparatorChar))
            .Equals(LocalFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Путь к пользовательским настройкам агента.</summary>
    internal static string GetLocalSettingsPath(string installDirectory) =>
        Path.Combine(installDirectory, LocalFileName);

    internal static void WriteFreshInstallLocal(
        string installDirectory,
        string organization,
        string baseUrl,
        bool localMachineDpapi,
        string hostGroup)
    {
        var localPath = GetLocalSettingsPath(installDirectory);
        // A fresh install always enables the ingest flag and sets both the event window and the
        // initial lookback to 48 hours.
        var agent = new JsonObject
        {
            ["OrganizationName"] = organization.Trim(),
            ["BaseUrl"] = baseUrl.Trim(),
            ["EnableV2EventIngest"] = true,
            ["EventMaxWindowHours"] = 48,
            ["EventInitialLookbackHours"] = 48
        };

        if (localMachineDpapi)
            agent["DataProtectionScope"] = "LocalMachine";

        var hostGroupValue = hostGroup?.Trim();
        // The host group is trimmed and cut to 255 characters, so a 300-character value keeps its
        // first 255. A null or blank value leaves the key out.
        if (!string.IsNullOrEmpty(hostGroupValue))
            agent["HostGroup"] = hostGroupValue.Length > 255
                ? hostGroupValue[..255]
                : hostGroupValue;

        var root = new JsonObject { ["Agent"] = agent };
        var content = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(localPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    internal static void VerifyFreshInstallLocal(string installDirectory, string organization)
    {
        var path = GetLocalSettingsPath(installDirectory);
        if (!File.Exists(path))
            throw new InvalidOperationException($"Не создан файл настроек: {path}");

        var agent = AppsettingsReader.ReadAgentSection(installDirectory, LocalFileName);
        var value = agent?["OrganizationName"]?.GetValue<string>()?.Trim() ?? "";
        // A missing or empty name fails. Otherwise both values are trimmed and compared ordinally,
        // with case.
        if (value.Length == 0 || !string.Equals(value, organization.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException($"Файл {path} не содержит ожидаемую OrganizationName.");
    }
}
