using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LogSentinelAgent.Common;

namespace LogSentinelAgent.Installer;

/// <summary>Установка, обновление и запуск агента из встроенного пакета.</summary>
internal sealed class AgentInstaller
{
    private const string ServiceName = "LogSentinelAgent";
    private readonly InstallerOptions _options;
    private readonly Action<string> _log;

    public AgentInstaller(InstallerOptions options, Action<string>? log = null)
    {
        _options = options;
        _log = log ?? Console.WriteLine;
    }

    private string TargetDir => _options.TargetDir;

    /// <summary>/UPDATE: files and kept settings, the service stopped and started again; otherwise a fresh install.</summary>
    public void Install()
    {
        PrintVersions();
        if (_options.Update)
        {
            ServiceControllerHelper.StopSafe(ServiceName, _log);
            CopyPackages();
            StartAgent();
            _log("Обновление завершено.");
            return;
        }

        var missing = new[] { ("--org", _options.Organization), ("--base-url", _options.BaseUrl), ("--api-key", _options.ApiKey) }
            .Where(p => string.IsNullOrWhiteSpace(p.Item2))
            .Select(p => p.Item1)
            .ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException("Для новой установки не заданы: " + string.Join(", ", missing));

        ExtractBundle();
        AppsettingsLocalPreserver.WriteFreshInstallLocal(TargetDir, _options.Organization, _options.BaseUrl, _options.LocalMachine, _options.HostGroup);
        AppsettingsLocalPreserver.VerifyFreshInstallLocal(TargetDir, _options.Organization);
        ProtectApiKey();
        RegisterService();
        StartAgent();
        _log($"Агент установлен в {TargetDir}.");
    }

    /// <summary>Files only: the settings are captured, the bundle extracted, a lost local file restored.</summary>
    public void InstallPackages()
    {
        PrintVersions();
        CopyPackages();
    }

    private void CopyPackages()
    {
        var snapshot = AppsettingsLocalPreserver.Capture(TargetDir);
        ExtractBundle();
        if (AppsettingsLocalPreserver.RestoreMissingLocal(TargetDir, snapshot))
            _log($"Восстановлен {AppsettingsLocalPreserver.GetLocalSettingsPath(TargetDir)}.");
    }

    public void StartAgent()
    {
        if (!ServiceControllerHelper.StartSafe(ServiceName, _log))
            throw new InvalidOperationException($"Служба {ServiceName} не запущена.");
    }

    private void PrintVersions()
    {
        _log($"Установленная версия: {AgentBundleVersionProbe.TryReadFromDirectory(TargetDir) ?? "нет"}; " +
             $"версия пакета: {AgentBundleVersionProbe.TryReadFromEmbeddedBundle() ?? "неизвестна"}.");
    }

    private void ExtractBundle()
    {
        using var stream = EmbeddedBundleHelper.GetBundleStream(typeof(AgentInstaller).Assembly, AgentBundleVersionProbe.EmbeddedBundleResourceName)
            ?? throw new InvalidOperationException("В установщике нет пакета агента.");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        Directory.CreateDirectory(TargetDir);
        foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
        {
            if (AppsettingsLocalPreserver.ShouldPreserveExistingLocal(TargetDir, entry.FullName))
            {
                _log($"Сохранён существующий {entry.FullName}.");
                continue;
            }

            var target = Path.Combine(TargetDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }

        _log($"Файлы агента распакованы в {TargetDir}.");
    }

    /// <summary>The API key protected with DPAPI into the agent's default key file.</summary>
    private void ProtectApiKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LogSentinel", "apikey.enc");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var scope = _options.LocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(_options.ApiKey.Trim()), null, scope));
        _log($"API-ключ сохранён (DPAPI {scope}): {path}");
    }

    /// <summary>sc.exe create, or config when the service exists; start auto.</summary>
    private void RegisterService()
    {
        var exists = RunSc("query", ServiceName).ExitCode == 0;
        var binPath = "\"" + Path.Combine(TargetDir, "LogSentinelAgent.exe") + "\"";
        var (exitCode, output) = RunSc(exists ? "config" : "create", ServiceName, "binPath=", binPath, "start=", "auto");
        if (exitCode != 0)
            throw new InvalidOperationException($"sc.exe: код {exitCode}. {output.Trim()}");
        _log($"Служба {ServiceName} {(exists ? "обновлена" : "зарегистрирована")}.");
    }

    private static (int ExitCode, string Output) RunSc(params string[] args)
    {
        var psi = new ProcessStartInfo("sc.exe", AdminProcessHelper.JoinArguments(args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить sc.exe.");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
