namespace LogSentinelAgent.Installer;

internal sealed class InstallerOptions
{
    public const string HelpText =
        "LogSentinel Agent Setup\n" +
        "  (без параметров)        окно установки\n" +
        "  --no-gui                установка из консоли\n" +
        "  /SILENT                 без окна (как --no-gui)\n" +
        "  /UPDATE                 обновить установленного агента, сохранив настройки\n" +
        "  --packages              только файлы агента (с сохранением настроек), затем запуск службы\n" +
        "  --no-start              с --packages: службу не запускать\n" +
        "  --target-dir DIR        каталог установки (или /TARGETDIR=DIR)\n" +
        "  --org NAME              организация (обязательно при новой установке)\n" +
        "  --base-url URL          адрес сервера LogSentinel (обязательно при новой установке)\n" +
        "  --api-key KEY           API-ключ агента (обязательно при новой установке)\n" +
        "  --host-group NAME       группа хостов\n" +
        "  --local-machine         DPAPI в области LocalMachine\n" +
        "  --no-elevation          не запрашивать права администратора\n" +
        "  --help                  эта справка";

    public static string DefaultTargetDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LogSentinel Agent");

    public bool Help { get; set; }
    public bool NoGui { get; set; }
    public bool NoElevation { get; set; }
    public bool Packages { get; set; }
    public bool NoStart { get; set; }
    public bool Update { get; set; }
    public bool LocalMachine { get; set; }
    public string TargetDir { get; set; } = DefaultTargetDir;
    public string Organization { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string HostGroup { get; set; } = "";

    /// <summary>Throws on an unknown option or a missing value.</summary>
    public static InstallerOptions Parse(string[] args)
    {
        var options = new InstallerOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Параметру {arg} нужно значение.");

            if (arg.StartsWith("/TARGETDIR=", StringComparison.OrdinalIgnoreCase))
            {
                options.TargetDir = arg.Substring("/TARGETDIR=".Length);
                continue;
            }

            switch (arg.ToLowerInvariant())
            {
                case "--help" or "-h" or "/?":
                    options.Help = true;
                    break;
                case "--no-gui" or "/silent":
                    options.NoGui = true;
                    break;
                case "/update":
                    options.Update = true;
                    break;
                case "--no-elevation":
                    options.NoElevation = true;
                    break;
                case "--packages":
                    options.Packages = true;
                    break;
                case "--no-start":
                    options.NoStart = true;
                    break;
                case "--local-machine":
                    options.LocalMachine = true;
                    break;
                case "--target-dir":
                    options.TargetDir = Value();
                    break;
                case "--org":
                    options.Organization = Value();
                    break;
                case "--base-url":
                    options.BaseUrl = Value();
                    break;
                case "--api-key":
                    options.ApiKey = Value();
                    break;
                case "--host-group":
                    options.HostGroup = Value();
                    break;
                default:
                    throw new ArgumentException($"Неизвестный параметр: {arg}. Справка: --help");
            }
        }

        if (string.IsNullOrWhiteSpace(options.TargetDir))
            throw new ArgumentException("Каталог установки не задан.");
        options.TargetDir = options.TargetDir.Trim().TrimEnd('\\', '/');
        return options;
    }
}
