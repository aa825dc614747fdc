/*
 * Entry point of the installer. Unless NoElevation is set, it requires Windows and administrator
 * rights. It then either shows the installer window or performs a console install. Help returns 0
 * at once, success returns 0, and any exception prints its message to stderr and returns 1.
 */
using LogSentinelAgent.Installer;

try
{
    var options = InstallerOptions.Parse(args);
    if (options.Help)
    {
        Console.WriteLine(InstallerOptions.HelpText);
        return 0;
    }

    if (!options.NoElevation && Environment.OSVersion.Platform != PlatformID.Win32NT)
    {
        Console.Error.WriteLine("LogSentinel Agent Setup поддерживается только в Windows.");
        return 1;
    }

    if (!options.NoElevation && !AdminProcessHelper.IsAdministrator())
    {
        // A returned code is the elevated process's result and is passed on. Null falls through
        // and continues in this process.
        var exitCode = AdminProcessHelper.TryRelaunchElevated(args);
        if (exitCode.HasValue)
            return exitCode.Value;
    }

    if (!options.NoGui)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new InstallerWindow());
        return 0;
    }

    var installer = new AgentInstaller(options);
    // Only packages mode starts the agent here, and NoStart skips that step.
    if (options.Packages)
    {
        installer.InstallPackages();
        if (!options.NoStart)
            installer.StartAgent();
    }
    else
    {
        installer.Install();
    }

    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
