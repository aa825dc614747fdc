namespace LogSentinelAgent.Installer;

/// <summary>WinForms start-up settings (the generated class of newer .NET, written out for net48).</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
