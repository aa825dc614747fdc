using System.Security.Cryptography;
using LogSentinelAgent.Common;
using Xunit;

namespace LogSentinelAgent.Tests;

public class UpdaterTests
{
    [Fact]
    public void UpdaterVerifiesStopsInstallsStartsReportsAndPurges()
    {
        using var server = new StubServer();
        var work = TestSupport.TempDir();
        var standIn = Path.Combine(work, "windows");
        var installDir = Directory.CreateDirectory(Path.Combine(work, "install")).FullName;
        // The local settings point BaseUrl at the stub server, so the updater's status report
        // reaches it.
        File.WriteAllText(Path.Combine(installDir, "appsettings.Local.json"), "{\"Agent\":{\"BaseUrl\":\"" + server.Url + "\"}}");
        Directory.CreateDirectory(Path.Combine(standIn, "services"));
        var serviceFile = Path.Combine(standIn, "services", "LogSentinelAgent.service");
        File.WriteAllText(serviceFile, "state=RUNNING\n");
        // The setup program's stand-in records the service state it saw and puts an agent of the
        // target version (the updater's own 1.6.0 assembly) into TARGETDIR.
        var updaterDll = TestSupport.BuiltDll("001_LogSentinelUpdater", "LogSentinelUpdater");
        var installer = Path.Combine(work, "setup.exe");
        File.WriteAllText(installer, $$"""
            #!/bin/sh
            for a; do case "$a" in /TARGETDIR=*) d="${a#/TARGETDIR=}";; esac; done
            cat "{{serviceFile}}" > "$d/seen-state"
            cp "{{updaterDll}}" "$d/LogSentinelAgent.dll"
            """);
        // Mode 755 (rwxr-xr-x) lets the script run as the installer.
        File.SetUnixFileMode(installer, (UnixFileMode)0b111_101_101);
        var cache = Directory.CreateDirectory(OtaInstallerCacheCleaner.DefaultCacheDirectory()).FullName;
        // Version 0.9.0 is below the target 1.6.0, so the final assertion expects this file to be
        // purged.
        var oldCached = Path.Combine(cache, "installer-0_9_0.exe");
        File.WriteAllText(oldCached, "old");

        // The SHA-256 is taken from the script exactly as written, so the hash check matches it.
        var (exit, output) = TestSupport.Run("dotnet",
        [
            updaterDll, "--install", installer, "--sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))),
            "--install-dir", installDir, "--machine-guid", "guid-1", "--to-version", "1.6.0", "--from-version", "1.5.2",
        ], new Dictionary<string, string> { ["LOG_SENTINEL_OTA_API_KEY"] = TestSupport.AgentKey, ["LOGSENTINEL_WINDOWS_STANDIN"] = standIn });

        Assert.True(exit == 0, output);
        Assert.Contains("state=STOPPED", File.ReadAllText(Path.Combine(installDir, "seen-state")));
        Assert.Contains("state=RUNNING", File.ReadAllText(serviceFile));
        Assert.Contains("\"status\":\"success\"", Assert.Single(server.Received("update-status")));
        Assert.False(File.Exists(oldCached));

        // With no arguments, the updater is expected to exit with code 2 and print usage that
        // mentions --install.
        var (noArgsExit, usage) = TestSupport.Run("dotnet", [updaterDll]);
        Assert.Equal(2, noArgsExit);
        Assert.Contains("--install", usage);
    }

    /// <summary>
    /// In these cases "1.6" equals "1.6.0", a prerelease ranks below its release, "+abc" build
    /// metadata is ignored, 10 beats 9 numerically, and alpha ranks below beta.
    /// </summary>
    [Theory]
    [InlineData("1.5.2", "1.6.0", true)]
    [InlineData("1.6", "1.6.0", false)]
    [InlineData("1.6.0-beta", "1.6.0", true)]
    [InlineData("1.6.0+abc", "1.6.0", false)]
    [InlineData("1.10.0", "1.9.9", false)]
    [InlineData("1.6.0-alpha", "1.6.0-beta", true)]
    public void VersionOrdering(string a, string b, bool less)
    {
        Assert.Equal(less, SemVerComparer.IsLessThan(a, b));
        // IsGreaterOrEqual must be the exact negation of IsLessThan for every case.
        Assert.Equal(!less, SemVerComparer.IsGreaterOrEqual(a, b));
    }

    [Fact]
    public void PurgeRemovesOlderAndTheEqualOneOnlyWhenInclusive()
    {
        var dir = TestSupport.TempDir();
        foreach (var v in new[] { "1_5_0", "1_6_0", "1_7_0" })
            File.WriteAllText(Path.Combine(dir, $"installer-{v}.exe"), v);

        // With the target 1.6.0, the non-inclusive pass removes only 1_5_0. The inclusive pass
        // then removes 1_6_0, and 1_7_0 stays, so each call returns 1.
        Assert.Equal(1, OtaInstallerCacheCleaner.PurgeThroughVersion(dir, "1.6.0", inclusive: false, null));
        Assert.True(File.Exists(Path.Combine(dir, "installer-1_6_0.exe")));
        Assert.Equal(1, OtaInstallerCacheCleaner.PurgeThroughVersion(dir, "1.6.0", inclusive: true, null));
        Assert.Equal(["installer-1_7_0.exe"], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void LocalSettingsOverBaseAndMalformedReadsAsAbsent()
    {
        var dir = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), """{"Agent":{"BaseUrl":"http://base","HostGroup":"g"}}""");
        File.WriteAllText(Path.Combine(dir, "appsettings.Local.json"), """{"Agent":{"BaseUrl":"http://local"}}""");
        Assert.Equal("http://local", AppsettingsReader.ReadBaseUrl(dir));
        var (local, baseSettings) = AppsettingsReader.ReadAgentSections(dir, "appsettings.Local.json", "appsettings.json");
        // HostGroup is absent from the local section, so the value falls back to the base file's
        // "g".
        Assert.Equal("g", AppsettingsReader.GetAgentString(local, baseSettings, "HostGroup"));

        // Malformed local JSON is treated as absent, so BaseUrl falls back to the base file.
        File.WriteAllText(Path.Combine(dir, "appsettings.Local.json"), "{ not json");
        Assert.Equal("http://base", AppsettingsReader.ReadBaseUrl(dir));
    }
}
