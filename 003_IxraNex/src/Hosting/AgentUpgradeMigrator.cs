/*
 * Runs one-time upgrade steps at agent startup. It creates the log and spool folders and lets the
 * local settings bootstrap run, then loads a saved migration state and applies each named
 * migration whose id is not yet recorded there. The cutover migration copies legacy key and
 * watermark files, moves the watermark aside and deletes pending spool batches. The catch-up
 * migration adds two window settings where they are missing and also moves the watermark aside.
 * Applied ids and the current agent version are written back to the state file, and the returned
 * flag tells the caller whether settings files changed.
 */
using System.Linq;
using System.Text.Json.Nodes;
using IxraNex.Configuration;
using IxraNex.Ingest;
using Microsoft.Extensions.Logging;

namespace IxraNex.Hosting;

/// <summary>
/// Обновление агента без ручной пересборки настроек: каталоги, миграция ProgramData, сброс watermark и spool при cutover v1 → v2.
/// </summary>
public sealed class AgentUpgradeMigrator
{
    /// <summary>
    /// Recorded in AppliedMigrations once the cutover has run. The check uses an ordinal Contains,
    /// so if this id changes, the cutover counts as not applied and runs again.
    /// </summary>
    public const string V2CutoverMigrationId = "2026-05-19-v2-cutover";

    /// <summary>Сброс курсора при переходе на catch-up окно 48 ч.</summary>
    public const string V2CatchUpWindowMigrationId = "2026-05-22-v2-catchup-window";

    /// <summary>
    /// Used for both EventMaxWindowHours and EventInitialLookbackHours when the catch-up migration
    /// writes them.
    /// </summary>
    private const int DefaultCatchUpWindowHours = 48;

    /// <summary>
    /// Returns true when the bootstrap or the catch-up settings patch changed a settings file. When
    /// migrations are disabled it returns false before touching the disk.
    /// </summary>
    public static bool RunStartupMigrations(AgentOptions opts, ILogger logger)
    {
        if (!opts.EnableStartupMigrations)
        {
            logger.LogDebug("Startup migrations отключены (EnableStartupMigrations=false).");
            return false;
        }

        // Folders are created before any migration, so later copies and moves into the log and
        // spool paths have a target.
        EnsureRuntimeDirectories(opts, logger);

        var configChanged = LocalAppsettingsBootstrap.EnsureAfterUpgrade(opts, logger);

        var statePath = AgentMigrationStateStore.ResolveStatePath(opts);
        var state = AgentMigrationStateStore.Load(statePath);
        var currentVersion = AgentVersionInfo.Informational;
        // The comparison ignores case. A missing stored version counts as changed and is logged
        // below as a first run.
        var versionChanged = !string.Equals(state.LastAgentVersion, currentVersion, StringComparison.OrdinalIgnoreCase);

        // The cutover runs before the catch-up migration. On a fresh state both run in the same
        // startup, and the catch-up watermark reset then finds no file, because the cutover
        // already moved it.
        if (!state.AppliedMigrations.Contains(V2CutoverMigrationId, StringComparer.Ordinal))
        {
            configChanged |= ApplyV2CutoverMigration(opts, state, logger);
        }

        if (!state.AppliedMigrations.Contains(V2CatchUpWindowMigrationId, StringComparer.Ordinal))
        {
            configChanged |= ApplyV2CatchUpWindowMigration(opts, state, logger);
        }

        if (versionChanged)
        {
            logger.LogInformation(
                "Обнаружено обновление агента: {Previous} → {Current}.",
                string.IsNullOrEmpty(state.LastAgentVersion) ? "(первый запуск)" : state.LastAgentVersion,
                currentVersion);
        }

        // The version is stored even when no migration ran, so the upgrade message appears only on
        // the first start after a version change, provided the save below succeeds.
        state.LastAgentVersion = currentVersion;
        // A failed save is only logged. Changes already made to files stay in place, and because
        // the ids were not persisted, the migrations run again on the next start.
        if (!AgentMigrationStateStore.TrySave(statePath, state))
        {
            logger.LogWarning(
                "Не удалось сохранить {Path} (часто: интерактивный запуск без прав на каталог службы). " +
                "Для --once из cmd запустите от имени администратора или полагайтесь на службу.",
                statePath);
        }

        return configChanged;
    }

    /// <summary>
    /// Each window setting is added only when absent, so values already present in the file are
    /// kept. The watermark is moved aside either way.
    /// </summary>
    private static bool ApplyV2CatchUpWindowMigration(AgentOptions opts, AgentMigrationState state, ILogger logger)
    {
        var patched = LocalAgentSettingsPatcher.TrySetAgentPropertyIfMissing(
            "EventMaxWindowHours",
            JsonValue.Create(DefaultCatchUpWindowHours));
        patched |= LocalAgentSettingsPatcher.TrySetAgentPropertyIfMissing(
            "EventInitialLookbackHours",
            JsonValue.Create(DefaultCatchUpWindowHours));

        BackupAndResetWatermarkForV2(opts, logger);

        logger.LogInformation(
            "Миграция {MigrationId}: watermark ingest сброшен — первый v2-цикл возьмёт окно {Hours} ч (EventInitialLookbackHours).",
            V2CatchUpWindowMigrationId, DefaultCatchUpWindowHours);

        // The id is only recorded in memory here; it reaches disk when RunStartupMigrations saves
        // the state.
        state.AppliedMigrations.Add(V2CatchUpWindowMigrationId);

        if (patched)
        {
            logger.LogInformation(
                "Миграция {MigrationId}: в appsettings.Local.json задано окно v2 {Hours} ч (EventMaxWindowHours / EventInitialLookbackHours).",
                V2CatchUpWindowMigrationId, DefaultCatchUpWindowHours);
        }
        else
        {
            logger.LogInformation(
                "Миграция {MigrationId}: окно v2 уже было в appsettings.Local.json.",
                V2CatchUpWindowMigrationId);
        }

        // Only the settings patch counts as a configuration change; moving the watermark does not.
        return patched;
    }

    private static bool ApplyV2CutoverMigration(AgentOptions opts, AgentMigrationState state, ILogger logger)
    {
        logger.LogInformation("Миграция {MigrationId}: подготовка cutover v1 → v2.", V2CutoverMigrationId);

        var changed = false;
        // Legacy files are copied before the watermark reset, so a watermark copied from the
        // legacy folder is moved to a backup straight away as well.
        MigrateLegacyProgramDataIfNeeded(opts, logger);
        BackupAndResetWatermarkForV2(opts, logger);
        // Only batches in the spool root are deleted; the dead-letter subfolder is not enumerated.
        ClearPendingSpoolBatches(opts, logger);

        state.AppliedMigrations.Add(V2CutoverMigrationId);
        logger.LogInformation("Миграция {MigrationId} завершена.", V2CutoverMigrationId);
        return changed;
    }

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists, so this step can repeat on
    /// every start. It also tries to give Administrators modify rights on both the log and the
    /// spool folders.
    /// </summary>
    private static void EnsureRuntimeDirectories(AgentOptions opts, ILogger? logger = null)
    {
        var logDir = opts.ResolveLogDirectory();
        Directory.CreateDirectory(logDir);
        ProgramDataDirectoryHelper.TryGrantAdministratorsModify(logDir, logger);

        var spoolDir = opts.ResolveSpoolDirectory();
        Directory.CreateDirectory(spoolDir);
        Directory.CreateDirectory(Path.Combine(spoolDir, "dead-letter"));
        ProgramDataDirectoryHelper.TryGrantAdministratorsModify(spoolDir, logger);
    }

    private static void MigrateLegacyProgramDataIfNeeded(AgentOptions opts, ILogger logger)
    {
        var legacyRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IxraNex");
        var currentRoot = opts.ResolveLogDirectory();

        // Skips when there is no legacy folder, or when the legacy folder resolves to the same
        // full path as the current log folder (compared ignoring case).
        if (!Directory.Exists(legacyRoot) ||
            string.Equals(Path.GetFullPath(legacyRoot), Path.GetFullPath(currentRoot), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryCopyIfMissing(
            Path.Combine(legacyRoot, "apikey.enc"),
            opts.ResolveEncryptedApiKeyPath(),
            "apikey.enc",
            logger);

        TryCopyIfMissing(
            Path.Combine(legacyRoot, "ingest-watermark.json"),
            opts.ResolveWatermarkStatePath(),
            "ingest-watermark.json",
            logger);
    }

    /// <summary>
    /// Never overwrites: an existing target is kept, and a missing source does nothing. Copy errors
    /// are logged as warnings and swallowed, so startup continues.
    /// </summary>
    private static void TryCopyIfMissing(string source, string target, string label, ILogger logger)
    {
        if (!File.Exists(source) || File.Exists(target))
        {
            return;
        }

        try
        {
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.Copy(source, target);
            logger.LogInformation("Скопирован legacy {Label}: {Source} → {Target}", label, source, target);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось скопировать legacy {Label} из {Source}", label, source);
        }
    }

    private static void BackupAndResetWatermarkForV2(AgentOptions opts, ILogger logger)
    {
        var watermarkPath = opts.ResolveWatermarkStatePath();
        if (!File.Exists(watermarkPath))
        {
            return;
        }

        try
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            // Moving the file rather than deleting it keeps the old cursor as a backup named
            // <watermark>.pre-v2-<yyyyMMdd_HHmmss>.json in UTC.
            var backupPath = watermarkPath + $".pre-v2-{stamp}.json";
            File.Move(watermarkPath, backupPath);
            logger.LogInformation("Watermark сброшен для v2; резервная копия: {Backup}", backupPath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось сбросить watermark {Path}", watermarkPath);
        }
    }

    private static void ClearPendingSpoolBatches(AgentOptions opts, ILogger logger)
    {
        var spoolDir = opts.ResolveSpoolDirectory();
        if (!Directory.Exists(spoolDir))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(spoolDir, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                File.Delete(file);
                logger.LogInformation("Удалён устаревший pending batch из spool: {File}", file);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Не удалось удалить spool batch {File}", file);
            }
        }
    }

    /// <summary>
    /// Works on its own, apart from the migration state. It deletes the legacy executable from the
    /// given install folder if one is present, logs through the optional logger, and swallows
    /// delete errors.
    /// </summary>
    public static void RemoveLegacyExecutableFromInstallDirectory(string installDirectory, ILogger? logger = null)
    {
        var legacyPath = Path.Combine(installDirectory, "IxraNex.exe");
        if (!File.Exists(legacyPath))
        {
            return;
        }

        try
        {
            File.Delete(legacyPath);
            logger?.LogInformation("Удалён устаревший {Legacy} из каталога установки.", "IxraNex.exe");
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Не удалось удалить {Legacy}", legacyPath);
        }
    }
}
